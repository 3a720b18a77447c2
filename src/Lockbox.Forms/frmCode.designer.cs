using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace Lockbox
{
	[DesignerGenerated]
	public partial class frmCode : Form
	{
		private IContainer components;

		[AccessedThroughProperty("GroupBox1")]
		private GroupBox _GroupBox1;

		[AccessedThroughProperty("Label2")]
		private Label _Label2;

		[AccessedThroughProperty("cmdCode")]
		private Button _cmdCode;

		[AccessedThroughProperty("txtCode")]
		private TextBox _txtCode;

		[AccessedThroughProperty("Label4")]
		private Label _Label4;

		[AccessedThroughProperty("Label3")]
		private Label _Label3;

		[AccessedThroughProperty("Label1")]
		private Label _Label1;

		[AccessedThroughProperty("ProgressBar1")]
		private ProgressBar _ProgressBar1;

		[AccessedThroughProperty("Timer1")]
		private Timer _Timer1;

		[AccessedThroughProperty("Label5")]
		private Label _Label5;

		private object NewCode;

		private object ParsePhone;

		private object areaCode;

		private object exchange;

		private object lineNumber;

		private object tempcode;

		private int Tic;

		public static bool TickDead;

		public static string TCode;

		public frmCode()
		{
			base.ResizeEnd += new EventHandler(frmCode_ResizeEnd);
			base.Load += new EventHandler(frmCode_Load);
			base.FormClosing += new FormClosingEventHandler(frmCode_FormClosing);
			base.FormClosed += new FormClosedEventHandler(frmCode_FormClosed);
			base.Resize += new EventHandler(frmCode_Resize);
			base.ResizeBegin += new EventHandler(frmCode_ResizeBegin);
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
			components = new Container();
			GroupBox1 = new GroupBox();
			Label5 = new Label();
			Label4 = new Label();
			Label3 = new Label();
			Label1 = new Label();
			ProgressBar1 = new ProgressBar();
			Label2 = new Label();
			cmdCode = new Button();
			txtCode = new TextBox();
			Timer1 = new Timer(components);
			GroupBox1.SuspendLayout();
			SuspendLayout();
			GroupBox1.Controls.Add(Label5);
			GroupBox1.Controls.Add(Label4);
			GroupBox1.Controls.Add(Label3);
			GroupBox1.Controls.Add(Label1);
			GroupBox1.Controls.Add(ProgressBar1);
			GroupBox1.Controls.Add(Label2);
			GroupBox1.Controls.Add(cmdCode);
			GroupBox1.Controls.Add(txtCode);
			GroupBox1.Location = new Point(6, 3);
			GroupBox1.Name = "GroupBox1";
			GroupBox1.Size = new Size(124, 140);
			GroupBox1.TabIndex = 2;
			GroupBox1.TabStop = false;
			GroupBox1.Text = "Access code sent to:";
			Label5.AutoSize = true;
			Label5.ForeColor = Color.FromArgb(192, 0, 0);
			Label5.Location = new Point(21, 93);
			Label5.Name = "Label5";
			Label5.Size = new Size(82, 13);
			Label5.TabIndex = 10;
			Label5.Text = "Access Denied.";
			Label5.Visible = false;
			Label4.AutoSize = true;
			Label4.Location = new Point(68, 111);
			Label4.Name = "Label4";
			Label4.Size = new Size(50, 13);
			Label4.TabIndex = 9;
			Label4.Text = "seconds.";
			Label4.Visible = false;
			Label3.AutoSize = true;
			Label3.Location = new Point(52, 111);
			Label3.Name = "Label3";
			Label3.Size = new Size(19, 13);
			Label3.TabIndex = 8;
			Label3.Text = "60";
			Label3.TextAlign = ContentAlignment.MiddleCenter;
			Label3.Visible = false;
			Label1.AutoSize = true;
			Label1.Location = new Point(3, 111);
			Label1.Name = "Label1";
			Label1.Size = new Size(95, 13);
			Label1.TabIndex = 7;
			Label1.Text = "Shutting down in...";
			ProgressBar1.Location = new Point(6, 128);
			ProgressBar1.Maximum = 60;
			ProgressBar1.Name = "ProgressBar1";
			ProgressBar1.Size = new Size(109, 5);
			ProgressBar1.Style = ProgressBarStyle.Continuous;
			ProgressBar1.TabIndex = 6;
			ProgressBar1.Value = 5;
			Label2.AutoSize = true;
			Label2.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
			Label2.Location = new Point(17, 16);
			Label2.Name = "Label2";
			Label2.Size = new Size(85, 13);
			Label2.TabIndex = 5;
			Label2.Text = "999.999.9999";
			cmdCode.Location = new Point(6, 62);
			cmdCode.Name = "cmdCode";
			cmdCode.Size = new Size(110, 26);
			cmdCode.TabIndex = 3;
			cmdCode.Text = "&Submit";
			cmdCode.UseVisualStyleBackColor = true;
			txtCode.Location = new Point(6, 36);
			txtCode.Name = "txtCode";
			txtCode.PasswordChar = '*';
			txtCode.Size = new Size(110, 20);
			txtCode.TabIndex = 2;
			txtCode.TextAlign = HorizontalAlignment.Center;
			Timer1.Interval = 1000;
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(136, 148);
			ControlBox = false;
			Controls.Add(GroupBox1);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			MinimizeBox = false;
			Name = "frmCode";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Enter Access Code.";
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

		internal virtual Button cmdCode
		{
			get
			{
				return _cmdCode;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler value2 = new EventHandler(cmdCode_Click);
				if (_cmdCode != null)
				{
					_cmdCode.Click -= value2;
				}
				_cmdCode = value;
				if (_cmdCode != null)
				{
					_cmdCode.Click += value2;
				}
			}
		}

		internal virtual TextBox txtCode
		{
			get
			{
				return _txtCode;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				KeyEventHandler value2 = new KeyEventHandler(txtCode_KeyDown);
				EventHandler eventHandler = new EventHandler(txtCode_GotFocus);
				EventHandler eventHandler2 = new EventHandler(txtCode_LostFocus);
				if (_txtCode != null)
				{
					_txtCode.KeyDown -= value2;
					_txtCode.GotFocus -= eventHandler;
					_txtCode.LostFocus -= eventHandler2;
				}
				_txtCode = value;
				if (_txtCode != null)
				{
					_txtCode.KeyDown += value2;
					_txtCode.GotFocus += eventHandler;
					_txtCode.LostFocus += eventHandler2;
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

		internal virtual ProgressBar ProgressBar1
		{
			get
			{
				return _ProgressBar1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_ProgressBar1 = value;
			}
		}

		internal virtual Timer Timer1
		{
			get
			{
				return _Timer1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler value2 = new EventHandler(Timer1_Tick);
				if (_Timer1 != null)
				{
					_Timer1.Tick -= value2;
				}
				_Timer1 = value;
				if (_Timer1 != null)
				{
					_Timer1.Tick += value2;
				}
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

		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
		private void Timer1_Tick(object sender, EventArgs e)
		{
			Tic = checked(Tic + 1);
			ProgressBar1.Value = checked(60 - Tic);
			if (ProgressBar1.Value <= 0)
			{
				ProjectData.EndApp();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
		private void Suicide()
		{
			Close();
			ProjectData.EndApp();
		}

		private void frmCode_FormClosing(object sender, FormClosingEventArgs e)
		{
		}

		private void frmCode_FormClosed(object sender, FormClosedEventArgs e)
		{
		}

		private void txtCode_GotFocus(object sender, EventArgs e)
		{
			Label5.Visible = false;
		}

		private void frmCode_Resize(object sender, EventArgs e)
		{
			base.Width = 142;
			base.Height = 177;
		}

		private void frmCode_ResizeBegin(object sender, EventArgs e)
		{
			base.Width = 142;
			base.Height = 177;
		}

		private void frmCode_ResizeEnd(object sender, EventArgs e)
		{
			base.Width = 142;
			base.Height = 177;
		}

		private void txtCode_LostFocus(object sender, EventArgs e)
		{
			Label5.Visible = false;
		}
	}
}
