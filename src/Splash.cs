/*
 * Shows a borderless, topmost, maximized black form that paints an embedded loader image centered
 * on the primary screen. The constructor turns full-screen mode on, and any tap or key press turns
 * it off and then ends the whole process. KillMe only hides and closes the form, and it matches
 * the EventHandler signature.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using SunscapeLib;

namespace Sunscape
{
	public class Splash : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.SuspendLayout();
			// 
			// Splash
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(240, 320);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Location = new System.Drawing.Point(0, 0);
			this.MinimizeBox = false;
			this.Name = "Splash";
			this.Text = "Loading Sunscape...";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.Splash_Load);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.splash_Click);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.splash_Key);
			this.ResumeLayout(false);

		}

		public Splash()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			SunscapeMain.SetFullScreen(true);
		}

		public void KillMe(object o, System.EventArgs e)
		{
			this.Hide();
			this.Close();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Sunscape.img.msc.loader.png"))
			using (Bitmap loader = new Bitmap(stream))
			{
				// Centers the image: a 240x320 screen and a 100x50 image give x = 70 and y = 135.
				// The resource is reopened on every paint.
				DrawImage(loader, (Screen.PrimaryScreen.Bounds.Right - loader.Width)/2, (Screen.PrimaryScreen.Bounds.Bottom - loader.Height)/2, e);
			}
		}

		private void DrawImage(Bitmap bmp, int x, int y, PaintEventArgs e)
		{
			Rectangle rect = new Rectangle(x, y, bmp.Width, bmp.Height);
			// The source and destination rectangles are the same size, so the image is drawn
			// unscaled.
			e.Graphics.DrawImage(bmp, rect /* destination */, new Rectangle(0,0,bmp.Width, bmp.Height), GraphicsUnit.Pixel);
		}

		private void splash_Click(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			SunscapeMain.SetFullScreen(false);
			// Full-screen mode is restored before Kill, which ends the process at once.
			Saver.SunscapeProc.Kill();
		}

		private void splash_Key(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			SunscapeMain.SetFullScreen(false);
			Saver.SunscapeProc.Kill();
		}

		private void Splash_Load(object sender, System.EventArgs e)
		{
			this.Menu = null;
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.None;
			this.WindowState = FormWindowState.Maximized;
			this.Text = String.Empty;
		}
	}
}
