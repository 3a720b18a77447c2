/*
 * Shows Form3 modally first, then runs frmCode as the main window.
 */
using System;
using System.Windows.Forms;

namespace Lockbox
{
	internal static class Program
	{
		[STAThread]
		public static void Main()
		{
			new Form3().ShowDialog();
			Application.Run(new frmCode());
		}
	}
}
