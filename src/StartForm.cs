/*
 * Start window: the user enters a URL, a level from 1 to 5 and whether to show links, then go
 * creates a WebView crawl and stop sets that crawl's Stop flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EverMore 
{
	/// <summary>
	/// StartForm : àŒûeŒûƒtƒH[ƒ€ 
	/// </summary>
	public class StartForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox urlText;
		private System.Windows.Forms.Button goButton;
		private System.Windows.Forms.Button stopButton;
		private System.Windows.Forms.NumericUpDown depthUD;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.CheckBox linkCheck;

		private WebView wv;

		/// <summary>
		/// required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public StartForm()
		{
			// windows form designer support
			InitializeComponent();
		}

		/// <summary>
		/// clean up any resources being used
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region designer ‚Åàã‚5‚½main‚È‚Ç‚íŒû‚ÌˆãË‹CƒRƒ“ˆãİ’èƒR[ƒhŒû‚ÌˆãË‹C
		/// <summary>
		/// windows form designer support method
		/// </summary>
		private void InitializeComponent()
		{
			this.urlText = new System.Windows.Forms.TextBox();
			this.goButton = new System.Windows.Forms.Button();
			this.stopButton = new System.Windows.Forms.Button();
			this.depthUD = new System.Windows.Forms.NumericUpDown();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.linkCheck = new System.Windows.Forms.CheckBox();
			((System.ComponentModel.ISupportInitialize)(this.depthUD)).BeginInit();
			this.SuspendLayout();
			// 
			// urlText
			// 
			this.urlText.Location = new System.Drawing.Point(56, 8);
			this.urlText.Name = "urlText";
			this.urlText.Size = new System.Drawing.Size(376, 19);
			this.urlText.TabIndex = 0;
			this.urlText.Text = "";
			// 
			// goButton
			// 
			this.goButton.Location = new System.Drawing.Point(224, 64);
			this.goButton.Name = "goButton";
			this.goButton.Size = new System.Drawing.Size(96, 24);
			this.goButton.TabIndex = 1;
			this.goButton.Text = "go";
			this.goButton.Click += new System.EventHandler(this.goButton_Click);
			// 
			// stopButton
			// 
			this.stopButton.Location = new System.Drawing.Point(336, 64);
			this.stopButton.Name = "stopButton";
			this.stopButton.Size = new System.Drawing.Size(96, 24);
			this.stopButton.TabIndex = 2;
			this.stopButton.Text = "stop";
			this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
			// 
			// depthUD
			// 
			this.depthUD.Location = new System.Drawing.Point(56, 40);
			this.depthUD.Maximum = new System.Decimal(new int[] {
																	5,
																	0,
																	0,
																	0});
			this.depthUD.Minimum = new System.Decimal(new int[] {
																	1,
																	0,
																	0,
																	0});
			this.depthUD.Name = "depthUD";
			this.depthUD.Size = new System.Drawing.Size(32, 19);
			this.depthUD.TabIndex = 3;
			this.depthUD.Value = new System.Decimal(new int[] {
																  1,
																  0,
																  0,
																  0});
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(32, 16);
			this.label1.TabIndex = 4;
			this.label1.Text = "URL";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 40);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(40, 16);
			this.label2.TabIndex = 5;
			this.label2.Text = "Level";
			// 
			// linkCheck
			// 
			this.linkCheck.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.linkCheck.Location = new System.Drawing.Point(16, 72);
			this.linkCheck.Name = "linkCheck";
			this.linkCheck.Size = new System.Drawing.Size(80, 16);
			this.linkCheck.TabIndex = 6;
			this.linkCheck.Text = "Show Link";
			// 
			// StartForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(464, 102);
			this.Controls.Add(this.linkCheck);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.depthUD);
			this.Controls.Add(this.stopButton);
			this.Controls.Add(this.goButton);
			this.Controls.Add(this.urlText);
			this.Name = "StartForm";
			this.Text = "EverMore";
			((System.ComponentModel.ISupportInitialize)(this.depthUD)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// main entry
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// StartForm is the main form, so closing it ends the message loop.
			Application.Run(new StartForm());
		}

		/// <summary>
		/// ‚Ü‚¿‚ª‚¢‚È‚¢‚©‚È‚ÆBGozilla < KZB
		/// </summary>
		private void goButton_Click(object sender, System.EventArgs e)
		{
			// wv‚È‚©‚Á‚½‚ç—áŠOƒXƒ[
			Uri u;
			// Text that is not an absolute URI is ignored without any message.
			if ( !Uri.TryCreate(urlText.Text, UriKind.Absolute, out u) ) {
				return;
			}
			// Each click starts a new crawl; wv keeps only the latest, so stop reaches only that
			// one.
			wv = new WebView(u, (int)depthUD.Value, linkCheck.Checked);
		}

		/// <summary>
		/// —áŠOªæ‚·‚ê‚C‚¥H
		/// </summary>
		private void stopButton_Click(object sender, System.EventArgs e)
		{
			if ( wv != null ) {
				// Earlier WebViews started by go are no longer referenced here and are not
				// stopped.
				wv.Stop = true;
			}
		}
	}
}
