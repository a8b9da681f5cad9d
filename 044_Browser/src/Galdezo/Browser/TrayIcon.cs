namespace Galdezo.Browser
{
	using System;
	using System.Windows.Forms;

	public partial class TrayIcon : Form
	{
		public TrayIcon()
		{
			InitializeComponent();
		}
		
		/// <summary>
		/// Called when the form is loaded
		/// </summary>
		/// <param name="sender">The event sender</param>
		/// <param name="e">The event arguments</param>
		private void OnLoad(object sender, EventArgs e)
		{
			this.Visible = false;
			this.ShowInTaskbar = false;
		}
	}
	
	// TrayIcon.Designer.cs
	public partial class TrayIcon
	{
		/// <summary>
		///  Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Release all resources used by the application.
		/// </summary>
		/// <param name="disposing">
		/// true if managed resources should be disposed; otherwise, false
		/// </param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			
			base.Dispose(disposing);
		}

		/// <summary>
		/// Initializes the component
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// TrayIcon
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(800, 450);
			this.Name = i.cw("", 59283);
			this.Text = i.cw("", 59283);
			this.Load += new System.EventHandler(this.OnLoad);
			this.ResumeLayout(false);
		}
	}
}
