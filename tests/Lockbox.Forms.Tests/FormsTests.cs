/*
 * Drives the WinForms dialogs that take a phone number and carrier and that check an emailed
 * access code. Answer closes whatever message box an action opens and reports its caption, and
 * PressEnter calls a form's private key handler directly. Listen acts as a one-session mail server
 * that records the client's commands. The code test relies on the first form leaving the number
 * and gateway in static fields, which the code form then reads and mails.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Lockbox
{
	public class FormsTests
	{
		// Runs act and closes the message box it opens; returns the box's caption.
		private static string Answer(Form form, Action act)
		{
			string caption = null;
			// Ticks are handled on this thread, so they run while the message box's modal loop
			// pumps messages; if act shows no box, no tick runs before disposal and the caption
			// stays null.
			Timer timer = new Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				foreach (Form f in Application.OpenForms)
				{
					if (f != form)
					{
						caption = f.Text;
						f.Close();
						return;
					}
				}
			};
			timer.Start();
			act();
			timer.Dispose();
			return caption;
		}

		private static void PressEnter(Form form, string handler)
		{
			// The sender is null and the key is Return; the handler name must match a private
			// instance method, otherwise GetMethod returns null and the call throws.
			form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, new KeyEventArgs(Keys.Return) });
		}

		// One SMTP session on the host and port the tests' config names; returns what the client sent.
		private static Task<string> Listen()
		{
			// The listener starts before the task is returned, so the form can connect as soon as
			// it is shown; it stops after the first accept, which allows a single session.
			TcpListener listener = new TcpListener(IPAddress.Parse(ConfigurationManager.AppSettings["SmtpHost"]), int.Parse(ConfigurationManager.AppSettings["SmtpPort"]));
			listener.Start();
			return Task.Run(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					listener.Stop();
					StreamReader reader = new StreamReader(client.GetStream());
					StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
					StringBuilder log = new StringBuilder();
					bool data = false;
					writer.WriteLine("220 test");
					// Each line is logged after its reply, and QUIT leaves by break, so it is not
					// logged. After DATA, every line up to the lone dot is message body.
					for (string line; (line = reader.ReadLine()) != null; log.AppendLine(line))
					{
						if (data)
						{
							data = line != ".";
							if (!data)
								writer.WriteLine("250 ok");
						}
						else if (line.StartsWith("QUIT"))
							break;
						else
						{
							data = line.StartsWith("DATA");
							writer.WriteLine(data ? "354 go" : "250 ok");
						}
					}
					writer.WriteLine("221 bye");
					return log.ToString();
				}
			});
		}

		[Fact]
		public void Form3RefusesNineDigitsLettersAndUnlistedCarrier()
		{
			Form3 form = new Form3();
			form.Show();
			form.TextBox1.Text = "212555121";
			Assert.Equal("Required Information.", Answer(form, form.Button1.PerformClick));
			form.TextBox1.Text = "abcdefghij";
			Assert.Equal("Required Information.", Answer(form, () => PressEnter(form, "TextBox1_KeyDown")));
			Assert.Equal("", form.TextBox1.Text);
			form.TextBox1.Text = "2125551212";
			form.ComboBox1.Text = "Verzion";
			Assert.Equal("Required Information.", Answer(form, form.Button1.PerformClick));
			Assert.False(form.IsDisposed);
			form.Dispose();
		}

		[Fact]
		public void Form3KeepsNumberAndGateway()
		{
			Form3 form = new Form3();
			form.Show();
			form.TextBox1.Text = "2125551212";
			form.ComboBox1.Text = "Verizon";
			Assert.Null(Answer(form, form.Button1.PerformClick));
			Assert.True(form.IsDisposed);
			Assert.Equal("2125551212", Form3.GPhone);
			Assert.Equal("@vtext.com", Form3.carrier1);
		}

		[Fact]
		public void FrmCodeMailsCodeAndGrantsItOnly()
		{
			Form3 first = new Form3();
			first.Show();
			first.TextBox1.Text = "3125550000";
			first.ComboBox1.Text = "AT&T";
			Assert.Null(Answer(first, () => PressEnter(first, "TextBox1_KeyDown")));
			Task<string> mail = Listen();
			frmCode form = new frmCode();
			form.Show();
			// The wait is capped at five seconds, so a form that never sends mail fails the test
			// instead of hanging it.
			Assert.True(mail.Wait(5000));
			string sent = mail.Result;
			Assert.Contains("RCPT TO:<3125550000@txt.att.net>", sent);
			Assert.Contains("Access code: " + frmCode.TCode, sent);
			Assert.Equal("312.555.0000", form.Label2.Text);
			Assert.True(form.Timer1.Enabled);
			form.txtCode.Text = "000000";
			form.cmdCode.PerformClick();
			Assert.True(form.Label5.Visible);
			Assert.False(form.IsDisposed);
			form.txtCode.Text = frmCode.TCode;
			PressEnter(form, "txtCode_KeyDown");
			Assert.True(frmCode.TickDead);
			Assert.True(form.IsDisposed);
		}
	}
}
