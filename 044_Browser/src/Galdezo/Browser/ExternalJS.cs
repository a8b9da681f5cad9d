namespace Galdezo.Browser
{
	using System.Runtime.InteropServices;
	using System.Security.Permissions;
	using System.Windows.Forms;
	
	/// <summary>
	/// Javascript interface
	/// </summary>
	[ComVisible(true), PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
	public class ExternalJS
	{
		/// <summary>
		/// The form
		/// </summary>
		private readonly Form form;

		/// <summary>
		/// Initializes a new instance of the <see cref="ExternalJS"/> class
		/// </summary>
		/// <param name="form">The form</param>
		public ExternalJS(Form form = null)
		{
			this.form = form;
		}

		/// <summary>
		/// Closes the host
		/// </summary>
		public void Close()
		{
			this.form?.Close();
		}
	}
}
