using Galdezo.Rest;

namespace Galdezo.Server.BLL {

	[RestResource]
	public class EnvironmentRequestHeader {
		/// <summary>The name of the request header</summary>
		[RestProperty]
		public string Name { get; set; }

		/// <summary>The value header</summary>
		[RestProperty]
		public string Value { get; set; }

		internal EnvironmentRequestHeader( string name,string value ) { Name=name;Value=value; }
	} // class EnvironmentRequestHeader
} // namespace Galdezo.Server.BLL
