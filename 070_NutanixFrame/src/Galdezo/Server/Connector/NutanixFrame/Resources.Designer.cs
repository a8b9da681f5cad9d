using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Galdezo.Server.Connector.NutanixFrame
{
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
	[DebuggerNonUserCode]
	internal class Resources
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager Manager
		{
			get
			{
				if (resourceMan == null)
				{
					resourceMan = new ResourceManager(StringDecoder.fb("", 57562), typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal static Bitmap PrimaryIcon
		{
			get
			{
				return (Bitmap)Manager.GetObject(StringDecoder.fb("", 59810), resourceCulture);
			}
		}

		internal static Bitmap SecondaryIcon
		{
			get
			{
				return (Bitmap)Manager.GetObject(StringDecoder.fb("", 63112), resourceCulture);
			}
		}

		internal Resources()
		{
		}
	}
}
