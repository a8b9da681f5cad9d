namespace Galdezo.Browser
{
	using System;
	using System.Collections.Generic;
	using System.Windows.Forms;
	using Galdezo.Agent.Config;

	/// <summary>
	/// The browser window
	/// </summary>
	public partial class Browser : Form
	{
		/// <summary>
		/// The URL to open
		/// </summary>
		private readonly Uri url;
		
		/// <summary>
		/// Gets the url to open
		/// </summary>
		public Uri Url => this.url;

		#region Tag
		/// <summary>
		/// The target name
		/// </summary>
		private readonly string target;

		/// <summary>
		/// Gets the target name
		/// </summary>
		public string Target => this.target;
		#endregion
		
		#region CloseAfter
		/// <summary>
		/// The datetime when the form should close
		/// </summary>
		private readonly DateTime? closeAfter;

		/// <summary>
		/// Gets the datetime when the form should close
		/// </summary>
		public DateTime? CloseAfter => this.closeAfter;
		#endregion

		/// <inheritdoc />
		public Browser(Uri url) : this(url, null, 0)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="Browser"/> class
		/// </summary>
		/// <param name="url">The URL of the web page</param>
		/// <param name="target">
		/// The target name
		/// </param>
		/// <param name="closeAfter">
		/// The number of seconds after which to automatically close the browser
		/// </param>
		public Browser(Uri url, string target, int closeAfter)
		{
			InitializeComponent();
			
			this.url = url;
			this.target = target;
			
			if (closeAfter != 0)
			{
				this.closeAfter = DateTime.UtcNow.AddSeconds(closeAfter);
			}
		}

		internal void NavigateTrusted(Uri uri)
		{
			List<string> sites = this.webControl1.TrustedSites;
			sites.Clear();
			this.webControl1.TrustedSites.Add(uri.Host);
			
			this.webControl1.Navigate(uri);
		}
		
		/// <summary>
		/// Called when the form is loaded
		/// </summary>
		/// <param name="sender">The event sender</param>
		/// <param name="e">The event arguments</param>
		private void OnLoad(object sender, EventArgs e)
		{
			this.Text = Configuration.Branding.Name;
			this.Icon = Program.AppIcon;

			this.webControl1.DocumentTitleChanged += this.OnDocumentTitleChanged;
			this.webControl1.ObjectForScripting = new ExternalJS(this);
			this.webControl1.DocumentCompleted += this.WebControlDocumentCompleted;
			
			this.NavigateTrusted(this.Url);
		}

		/// <summary>
		/// Called after the current document is completely loaded
		/// </summary>
		/// <param name="sender">The event sender</param>
		/// <param name="e">The event arguments</param>
		private void WebControlDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			HtmlElementCollection htmlElementCollection = this.webControl1.Document.GetElementsByTagName(i.cw("", 58798));
			
			HtmlElement head = htmlElementCollection?.Count > 0 ? htmlElementCollection[0] : null;

			if (head != null)
			{
				HtmlElement scriptEl = this.webControl1.Document.CreateElement(i.cw("", 58734));
				scriptEl.SetAttribute(i.cw("", 63406), i.cw("", 59145));
				scriptEl.InnerText = i.cw("", 61503);
				head.AppendChild(scriptEl);
			}
		}
		
		/// <summary>
		/// Called when the title of the current document has changed
		/// </summary>
		/// <param name="sender">The event sender</param>
		/// <param name="e">The event arguments</param>
		private void OnDocumentTitleChanged(object sender, EventArgs e)
		{
			this.Text = !string.IsNullOrWhiteSpace(this.webControl1.Document?.Title) &&
						!this.webControl1.Document.Title.Equals(Configuration.Branding.Name, StringComparison.OrdinalIgnoreCase)
				? this.webControl1.Document.Title + i.cw("", 58594) + Configuration.Branding.Name
				: Configuration.Branding.Name;
		}

		/// <summary>
		/// Called when the form is closed
		/// </summary>
		/// <param name="sender">The event sender</param>
		/// <param name="e">The event arguments</param>
		private void OnFormClosed(object sender, FormClosedEventArgs e)
		{
			BrowserRegistry.Unregister(this);
		}
	}

	// Browser.Designer.cs
	public partial class Browser
	{
		/// <summary>
		///  Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		///  The web control
		/// </summary>
		private WebControl webControl1;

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
		/// Initializes the application
		/// </summary>
		private void InitializeComponent()
		{
			this.webControl1 = new WebControl();
			this.SuspendLayout();
			// 
			// webControl1
			// 
			this.webControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webControl1.Location = new System.Drawing.Point(0, 0);
			this.webControl1.MinimumSize = new System.Drawing.Size(20, 20);
			this.webControl1.Name = i.cw("", 57901);
			this.webControl1.Size = new System.Drawing.Size(800, 450);
			this.webControl1.TabIndex = 0;
			// 
			// Browser
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(800, 450);
			this.Controls.Add(this.webControl1);
			this.Name = i.cw("", 63189);
			this.Text = i.cw("", 63236);
			this.Load += new System.EventHandler(this.OnLoad);
			this.FormClosed += this.OnFormClosed;
			this.ResumeLayout(false);
		}
	}
}
