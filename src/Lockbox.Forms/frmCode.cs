/*
 * Sends a six-digit access code by mail to an address built from Form3.GPhone followed by
 * Form3.carrier1, then checks the code the user types against it. On load the ten-digit phone
 * number is shown as three dotted groups, the code is drawn into NewCode and TCode, and Timer1
 * starts. cmdCode_Click compares the input with TCode and closes the form on a match. Pressing
 * Enter in txtCode runs the same check.
 */
using System;
using System.Configuration;
using System.Net.Mail;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Lockbox
{
	public partial class frmCode
	{
		private void frmCode_Load(object sender, EventArgs e)
		{
			ParsePhone = Form3.GPhone;
			areaCode = Strings.Mid(Conversions.ToString(ParsePhone), 1, 3);
			exchange = Strings.Mid(Conversions.ToString(ParsePhone), 4, 3);
			lineNumber = Strings.Mid(Conversions.ToString(ParsePhone), 7, 4);
			Label2.Text = Conversions.ToString(areaCode) + "." + Conversions.ToString(exchange) + "." + Conversions.ToString(lineNumber);
			VBMath.Randomize();
			// Rnd is in [0, 1), so Int(Rnd * 900000) runs from 0 to 899999; adding 100000 gives
			// 100000 to 999999, so TCode always has six digits.
			NewCode = Conversion.Int(VBMath.Rnd() * 900000f) + 100000f;
			TCode = Conversions.ToString(NewCode);
			Timer1.Enabled = true;
			using (SmtpClient smtpClient = new SmtpClient(ConfigurationManager.AppSettings["SmtpHost"], Conversions.ToInteger(ConfigurationManager.AppSettings["SmtpPort"])))
			{
				smtpClient.Send(ConfigurationManager.AppSettings["MailFrom"], Form3.GPhone + Form3.carrier1, "Lockbox", "Access code: " + TCode);
			}
		}

		private void cmdCode_Click(object sender, EventArgs e)
		{
			tempcode = txtCode.Text;
			// A wrong entry shows Label5 and clears the box, so the user retries against the same
			// code.
			if (Operators.CompareString(Conversions.ToString(tempcode), TCode, false) == 0)
			{
				TickDead = true;
				Timer1.Enabled = false;
				Close();
				return;
			}
			Label5.Visible = true;
			txtCode.Text = "";
		}

		private void txtCode_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				cmdCode_Click(sender, e);
			}
		}
	}
}
