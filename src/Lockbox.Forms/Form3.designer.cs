using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Lockbox
{
	[DesignerGenerated]
	public class Form3 : Form
	{
		private IContainer components;

		[AccessedThroughProperty("GroupBox1")]
		private GroupBox _GroupBox1;

		[AccessedThroughProperty("Label1")]
		private Label _Label1;

		[AccessedThroughProperty("TextBox1")]
		private TextBox _TextBox1;

		[AccessedThroughProperty("ComboBox1")]
		private ComboBox _ComboBox1;

		[AccessedThroughProperty("Label2")]
		private Label _Label2;

		[AccessedThroughProperty("Button1")]
		private Button _Button1;

		[AccessedThroughProperty("Label4")]
		private Label _Label4;

		[AccessedThroughProperty("Label3")]
		private Label _Label3;

		[AccessedThroughProperty("Label5")]
		private Label _Label5;

		public static string carrier1;

		public static string GPhone;

		public Form3()
		{
			base.Load += new EventHandler(Form3_Load);
			InitializeComponent();
		}

		[DebuggerNonUserCode]
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing && components != null)
				{
					components.Dispose();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		[DebuggerStepThrough]
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(Form3));
			GroupBox1 = new GroupBox();
			Label5 = new Label();
			Label4 = new Label();
			Label3 = new Label();
			Button1 = new Button();
			ComboBox1 = new ComboBox();
			Label2 = new Label();
			Label1 = new Label();
			TextBox1 = new TextBox();
			GroupBox1.SuspendLayout();
			SuspendLayout();
			GroupBox1.Controls.Add(Label5);
			GroupBox1.Controls.Add(Label4);
			GroupBox1.Controls.Add(Label3);
			GroupBox1.Controls.Add(Button1);
			GroupBox1.Controls.Add(ComboBox1);
			GroupBox1.Controls.Add(Label2);
			GroupBox1.Controls.Add(Label1);
			GroupBox1.Controls.Add(TextBox1);
			GroupBox1.Location = new Point(7, 12);
			GroupBox1.Name = "GroupBox1";
			GroupBox1.Size = new Size(264, 265);
			GroupBox1.TabIndex = 0;
			GroupBox1.TabStop = false;
			GroupBox1.Text = "Enter Cell Phone Number and Carrier:";
			Label5.AutoSize = true;
			Label5.Font = new Font("Courier New", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
			Label5.Location = new Point(10, 215);
			Label5.Name = "Label5";
			Label5.Size = new Size(77, 14);
			Label5.TabIndex = 7;
			Label5.Text = "LBPW32.dll";
			Label4.Location = new Point(10, 138);
			Label4.Name = "Label4";
			Label4.Size = new Size(250, 70);
			Label4.TabIndex = 6;
			Label4.Text = resources.GetString("Label4.Text");
			Label3.AutoSize = true;
			Label3.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			Label3.ForeColor = Color.FromArgb(192, 0, 0);
			Label3.Location = new Point(10, 124);
			Label3.Name = "Label3";
			Label3.Size = new Size(64, 13);
			Label3.TabIndex = 5;
			Label3.Text = "Important:";
			Button1.Location = new Point(13, 231);
			Button1.Name = "Button1";
			Button1.Size = new Size(242, 28);
			Button1.TabIndex = 4;
			Button1.Text = "&Save";
			Button1.UseVisualStyleBackColor = true;
			ComboBox1.FormattingEnabled = true;
			ComboBox1.Location = new Point(169, 22);
			ComboBox1.Name = "ComboBox1";
			ComboBox1.Size = new Size(86, 21);
			ComboBox1.TabIndex = 3;
			ComboBox1.Text = "T-Mobile";
			Label2.Location = new Point(10, 66);
			Label2.Name = "Label2";
			Label2.Size = new Size(245, 62);
			Label2.TabIndex = 2;
			Label2.Text = "An access code will be sent to the phone number and carrier entered every time you use this program. This information can be changed once access has been granted.";
			Label1.AutoSize = true;
			Label1.ForeColor = SystemColors.ControlDarkDark;
			Label1.Location = new Point(36, 45);
			Label1.Name = "Label1";
			Label1.Size = new Size(113, 13);
			Label1.TabIndex = 1;
			Label1.Text = "Example: 2125551212";
			TextBox1.Location = new Point(13, 22);
			TextBox1.Name = "TextBox1";
			TextBox1.Size = new Size(134, 20);
			TextBox1.TabIndex = 0;
			TextBox1.TextAlign = HorizontalAlignment.Right;
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(278, 283);
			ControlBox = false;
			Controls.Add(GroupBox1);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			Icon = (Icon)resources.GetObject("$this.Icon");
			Name = "Form3";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Lockbox First Time Use.";
			TopMost = true;
			GroupBox1.ResumeLayout(false);
			GroupBox1.PerformLayout();
			ResumeLayout(false);
		}

		internal virtual GroupBox GroupBox1
		{
			get
			{
				return _GroupBox1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_GroupBox1 = value;
			}
		}

		internal virtual Label Label1
		{
			get
			{
				return _Label1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label1 = value;
			}
		}

		internal virtual TextBox TextBox1
		{
			get
			{
				return _TextBox1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				KeyEventHandler value2 = new KeyEventHandler(TextBox1_KeyDown);
				if (_TextBox1 != null)
				{
					_TextBox1.KeyDown -= value2;
				}
				_TextBox1 = value;
				if (_TextBox1 != null)
				{
					_TextBox1.KeyDown += value2;
				}
			}
		}

		internal virtual ComboBox ComboBox1
		{
			get
			{
				return _ComboBox1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_ComboBox1 = value;
			}
		}

		internal virtual Label Label2
		{
			get
			{
				return _Label2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label2 = value;
			}
		}

		internal virtual Button Button1
		{
			get
			{
				return _Button1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler value2 = new EventHandler(Button1_Click);
				if (_Button1 != null)
				{
					_Button1.Click -= value2;
				}
				_Button1 = value;
				if (_Button1 != null)
				{
					_Button1.Click += value2;
				}
			}
		}

		internal virtual Label Label4
		{
			get
			{
				return _Label4;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label4 = value;
			}
		}

		internal virtual Label Label3
		{
			get
			{
				return _Label3;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label3 = value;
			}
		}

		internal virtual Label Label5
		{
			get
			{
				return _Label5;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label5 = value;
			}
		}

		private void Form3_Load(object sender, EventArgs e)
		{
			ComboBox1.Items.Add("T-Mobile");
			ComboBox1.Items.Add("Verizon");
			ComboBox1.Items.Add("AT&T");
			ComboBox1.Items.Add("Sprint");
			GPhone = "";
		}

		private void Button1_Click(object sender, EventArgs e)
		{
			GPhone = TextBox1.Text;
			if (!Versioned.IsNumeric(GPhone) || !LikeOperator.LikeString(GPhone, "##########", CompareMethod.Binary))
			{
				MessageBox.Show("Enter 10 valid digits.", "Required Information.", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				TextBox1.Text = "";
				return;
			}
			if (Strings.Len(GPhone) != 10)
			{
				MessageBox.Show("Enter 10 valid digits.", "Required Information.", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				TextBox1.Text = "";
				return;
			}
			string text = ComboBox1.Text;
			if (Operators.CompareString(text, "T-Mobile", false) == 0)
			{
				carrier1 = "@tmomail.net";
			}
			else if (Operators.CompareString(text, "Verizon", false) == 0)
			{
				carrier1 = "@vtext.com";
			}
			else if (Operators.CompareString(text, "AT&T", false) == 0)
			{
				carrier1 = "@txt.att.net";
			}
			else if (Operators.CompareString(text, "Sprint", false) == 0)
			{
				carrier1 = "@messaging.sprintpcs.com";
			}
			else
			{
				MessageBox.Show("Choose a listed carrier.", "Required Information.", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				return;
			}
			Close();
			Dispose();
		}

		private void TextBox1_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				GPhone = TextBox1.Text;
				if (!Versioned.IsNumeric(GPhone) || !LikeOperator.LikeString(GPhone, "##########", CompareMethod.Binary))
				{
					MessageBox.Show("Enter 10 valid digits.", "Required Information.", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					TextBox1.Text = "";
					return;
				}
				if (Strings.Len(GPhone) != 10)
				{
					MessageBox.Show("Enter 10 valid digits.", "Required Information.", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					TextBox1.Text = "";
					return;
				}
				string text = ComboBox1.Text;
				if (Operators.CompareString(text, "T-Mobile", false) == 0)
				{
					carrier1 = "@tmomail.net";
				}
				else if (Operators.CompareString(text, "Verizon", false) == 0)
				{
					carrier1 = "@vtext.com";
				}
				else if (Operators.CompareString(text, "AT&T", false) == 0)
				{
					carrier1 = "@txt.att.net";
				}
				else if (Operators.CompareString(text, "Sprint", false) == 0)
				{
					carrier1 = "@messaging.sprintpcs.com";
				}
				else
				{
					MessageBox.Show("Choose a listed carrier.", "Required Information.", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					return;
				}
				Close();
				Dispose();
			}
		}
	}
}
