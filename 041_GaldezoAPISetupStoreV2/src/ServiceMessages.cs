/*
 * Defines the JSON message classes for the Setup Store V2 service and the error type shared by
 * both directions. Each request derives from RequestBase, and each response derives from
 * ResponseBase, which carries an optional fault. FaultException(ResponseBase) turns a response's
 * fault into an exception. ResponseFault(Exception) turns an exception back into a serializable
 * fault. List holds the shared paging, sorting and filter shapes, and Package nests one request
 * and response pair per operation (Export, Get, List, Submit, Settings, Updates).
 */
using System;
using Galdezo.Json;
using System.Collections.Generic;
using Galdezo.API.SetupStore.V2.Types;

namespace Galdezo.API.SetupStore.V2 {
	/// <summary>
	/// Setup Store fault.
	/// </summary>
	[Serializable]
	public class FaultException : Exception {

		#region Properties
		/// <summary>
		/// Fault code
		/// </summary>
		private FaultCode _code;
		/// <summary>
		/// Only the constructors set this, through the private setter, so callers can branch on the
		/// code without parsing the message.
		/// </summary>
		public FaultCode Code {
			get { return _code; }
			private set { _code = value; }
		}
		#endregion Properties

		#region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="response">Response</param>
		public FaultException ( ResponseBase response ) :
			this ( response.fault.code, response.fault.message ) {

		}


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="code">Fault code</param>
		public FaultException ( FaultCode code = FaultCode.UnexpectedError )
			: base ( code.ToString () ) {

			// The base message is already the code's name, so new FaultException() has Code
			// UnexpectedError and the message "UnexpectedError".
			Code = code;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="code">Fault code</param>
		/// <param name="message">Fault message</param>
		public FaultException ( FaultCode code, string message )
			: base ( message ) {

			Code = code;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="code">Fault code</param>
		/// <param name="format">Message format</param>
		/// <param name="args">Message format arguments</param>
		public FaultException ( FaultCode code, string format, params object [] args )
			: base ( string.Format ( format, args ) ) {

			// string.Format runs before this body; if a placeholder index is past the end of args,
			// it throws FormatException and no fault is created.
			Code = code;
		}
		#endregion Constructors
	}

	#region List
	/// <summary>
	/// List objects.
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public static class List {

		#region Filter
		/// <summary>
		/// Filter object
		/// </summary>
		[JsonObject]
		public class Filter {

			#region Members
			[JsonProperty]
			public string id;

			/// <summary>
			/// Defaults to "eq"; the @ escapes the C# keyword, so reflection and the serializer see
			/// the member name as plain "operator".
			/// </summary>
			[JsonProperty]
			public string @operator = "eq";

			[JsonProperty]
			public string value;
			#endregion Members
		}

		/// <summary>
		/// Filters object
		/// </summary>
		[JsonObject]
		public class Filters {

			#region Properties
			/// <summary>
			/// Defaults to "and"; the filters list starts empty, so callers can Add to it without a
			/// null check.
			/// </summary>
			[JsonProperty]
			public string logic = "and";

			[JsonProperty]
			public List<Filter> filters = new List<Filter> ();
			#endregion Properties
		}
		#endregion Filter

		#region Sort
		/// <summary>
		/// Sort object
		/// </summary>
		[JsonObject]
		public class Sort {

			#region Members
			/// <summary>
			/// Required, so a Sort without an id does not satisfy the attribute; dir defaults to
			/// "asc".
			/// </summary>
			[JsonProperty ( Required = true )]
			public string id;

			[JsonProperty]
			public string dir = "asc";
			#endregion Members
		}
		#endregion Sort


		#region Column
		/// <summary>
		/// Column object
		/// </summary>
		[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
		public class Column {

			#region Members
			[JsonProperty]
			public string id;
			#endregion Members
		}
		#endregion Column

		#region Request
		/// <summary>
		/// List.Get request object
		/// </summary>
		public class Request : RequestBase {

			#region Properties
			/// <summary>
			/// Nullable, so an unset skip or take can be told apart from an explicit zero.
			/// </summary>
			[JsonProperty]
			public int? skip;

			[JsonProperty]
			public int? take;

			[JsonProperty]
			public Guid? viewId;

			[JsonProperty]
			public Sort sort;

			/// <summary>
			/// Sent under the JSON name "filter", although the field name is plural.
			/// </summary>
			[JsonProperty ( Name = "filter" )]
			public Filters filters;
			#endregion Properties
		}
		#endregion Request

		#region Response
		/// <summary>
		/// List.Get Response object
		/// </summary>
		[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
		public class Response : ResponseBase {

			#region Members
			[JsonProperty]
			public int count;
			#endregion Members
		}
		#endregion Response
	}
	#endregion List


	#region Package

	/// <summary>
	/// Package service object to manage packages.
	/// </summary>
	public class Package {

		/// <summary>
		/// Package.Export.Setting object
		/// </summary>
		[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
		public class ExportRequestSetting {

			#region Members
			[JsonProperty ( Required = true )]
			public string id;

			[JsonProperty ( )]
			public bool @checked;

			[JsonProperty ( Required = true )]
			public string value;
			#endregion Members
		}

		/// <summary>
		/// Package.Export request object
		/// </summary>
		[JsonObject]
		public class ExportRequest : RequestBase {

			#region Members
			[JsonProperty ( Required = true )]
			public Guid packageId;

			/// <summary>
			/// Left out of the JSON when null, so no version key is sent.
			/// </summary>
			[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
			public Guid? version;

			[JsonProperty ( )]
			public int connectorVersion;

			[JsonProperty ( )]
			public Version productVersion;

			/// <summary>
			/// Plain ints here, not the Types.Filters object used elsewhere.
			/// </summary>
			[JsonProperty ( )]
			public int filters;

			[JsonProperty ( )]
			public int shortcuts;

			/// <summary>
			/// Omitted when null; tempDir, the directory strings and settings below have no ignore
			/// rule.
			/// </summary>
			[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
			public string [ ] shortcutKinds;

			[JsonProperty ( )]
			public bool uninstall;

			[JsonProperty ( )]
			public string tempDir;

			[JsonProperty ( )]
			public string tempLogDir;

			[JsonProperty ( )]
			public string portableAppsDir;

			[JsonProperty ( )]
			public ExportRequestSetting [ ] settings;
			#endregion Members
		}

		/// <summary>
		/// Package.Export response object
		/// </summary>
		[JsonObject]
		public class ExportResponse : ResponseBase {

			#region Members
			/// <summary>
			/// The whole exported Types.Package, including its action sets, shortcuts and media.
			/// </summary>
			[JsonProperty ( )]
			public Types.Package package;
			#endregion Members
		}

		/// <summary>
		/// Package.Get request object
		/// </summary>
		[JsonObject]
		public class GetRequest : RequestBase {

			#region Members
			[JsonProperty ( )]
			public int connectorVersion;

			[JsonProperty ( )]
			public Version productVersion;

			[JsonProperty ( Required = true )]
			public Guid packageId;

			[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
			public Guid? version;
			#endregion Members
		}

		/// <summary>
		/// Package.Get response object
		/// </summary>
		[JsonObject]
		public class GetResponse : ResponseBase {

			#region Members
			[JsonProperty ( )]
			public Types.PackageDetails entry;
			#endregion Members
		}

		/// <summary>
		/// Package.List request object
		/// </summary>
		[JsonObject]
		public class ListRequest : RequestBase {

			#region Members
			[JsonProperty ( )]
			public int connectorVersion;

			[JsonProperty ( )]
			public Version productVersion;

			[JsonProperty ( )]
			public int skip;

			/// <summary>
			/// A new ListRequest sends skip 0 and take 20 unless the caller changes them.
			/// </summary>
			[JsonProperty ( )]
			public int take = 20;

			[JsonProperty ( )]
			public List.Sort sort;

			[JsonProperty ( Name = "filter" )]
			public List.Filters filters;

			/// <summary>
			/// Serialized as "search"; the explicit name is the same as the field name.
			/// </summary>
			[JsonProperty ( Name = "search" )]
			public string search;

			/// <summary>
			/// platforms, languages and types stay null unless the caller creates them.
			/// </summary>
			[JsonProperty ( )]
			public List<int> platforms;

			[JsonProperty ( )]
			public List<int> languages;

			[JsonProperty ( )]
			public List<string> types;
			#endregion Members
		}

		/// <summary>
		/// Package.List response object
		/// </summary>
		[JsonObject]
		public class ListResponse : ResponseBase {

			#region Members
			[JsonProperty ( )]
			public int count;

			/// <summary>
			/// Starts as an empty list, so a freshly constructed response never has null entries.
			/// </summary>
			[JsonProperty ( )]
			public List<Types.PackageDetails> entries = new List<Types.PackageDetails> ();
			#endregion Members
		}

		/// <summary>
		/// Package.Submit request object
		/// </summary>
		[JsonObject]
		public class SubmitRequest : RequestBase {

			#region Members
			[JsonProperty ( )]
			public int connectorVersion;

			[JsonProperty ( )]
			public Version productVersion;

			/// <summary>
			/// title, requestorName and requestorMail are required; every optional string below is
			/// left out when null.
			/// </summary>
			[JsonProperty ( Required = true )]
			public string title;

			[JsonProperty ( Required = true )]
			public string requestorName;

			[JsonProperty ( Required = true )]
			public string requestorMail;

			[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
			public string version;

			[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
			public string comments;

			[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
			public string downloadLink;

			[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
			public string infoLink;

			[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
			public string installer;
			#endregion Members
		}


		/// <summary>
		/// Package.Submit response object
		/// </summary>
		[JsonObject]
		public class SubmitResponse : ResponseBase {

			#region Members
			[JsonProperty ( )]
			public string message;
			#endregion Members
		}

		/// <summary>
		/// Package.Settings request object
		/// </summary>
		[JsonObject]
		public class SettingsRequest : RequestBase {

			#region Members
			[JsonProperty ( )]
			public int connectorVersion;

			[JsonProperty ( )]
			public Version productVersion;

			/// <summary>
			/// Same package and version keys as GetRequest; version is omitted when null.
			/// </summary>
			[JsonProperty ( Required = true )]
			public Guid packageId;

			[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
			public Guid? version;
			#endregion Members
		}

		/// <summary>
		/// Package.Settings.Setting object
		/// </summary>
		[JsonObject]
		public class SettingsResponseSetting {

			#region Members
			[JsonProperty ( )]
			public string id;

			[JsonProperty ( )]
			public string version;

			[JsonProperty ( )]
			public string tab;

			[JsonProperty ( )]
			public string name;

			[JsonProperty ( )]
			public string type;

			[JsonProperty ( )]
			public string description;

			[JsonProperty ( )]
			public string value;

			[JsonProperty ( )]
			public bool checkable;

			[JsonProperty ( )]
			public bool @checked;

			[JsonProperty ( )]
			public string validate;

			[JsonProperty ( )]
			public string validateError;

			[JsonProperty ( )]
			public bool readOnly;

			/// <summary>
			/// items is left out when null, while the other setting fields are written even when
			/// empty.
			/// </summary>
			[JsonProperty ( Ignore = IgnoreCondition.WhenNull )]
			public string [ ] items;
			#endregion Members
		}

		/// <summary>
		/// Package.Settings response object
		/// </summary>
		[JsonObject]
		public class SettingsResponse : ResponseBase {

			#region Members
			[JsonProperty ( )]
			public string id;

			[JsonProperty ( )]
			public string version;

			/// <summary>
			/// Not initialized, unlike the entries lists, so it may be null.
			/// </summary>
			[JsonProperty ( )]
			public List<SettingsResponseSetting> settings;
			#endregion Members
		}

		/// <summary>
		/// Package.Updates request object entry.
		/// </summary>
		[JsonObject]
		public class UpdatesRequestEntry {

			#region Members
			[JsonProperty ( Required = true )]
			public Guid packageId;

			/// <summary>
			/// Installed version ID.
			/// </summary>
			[JsonProperty ( Required = true )]
			public Guid version;
			#endregion Members
		}

		/// <summary>
		/// Package.Updates request object
		/// </summary>
		[JsonObject]
		public class UpdatesRequest : ListRequest {

			#region Members
			/// <summary>
			/// Inherits every ListRequest field, so paging (take 20 by default), sort, filter and
			/// search are sent alongside the installed packages list.
			/// </summary>
			[JsonProperty ( )]
			public List<UpdatesRequestEntry> packages;
			#endregion Members
		}

		/// <summary>
		/// Package.Updates response object
		/// </summary>
		[JsonObject]
		public class UpdatesResponse : ResponseBase {

			#region Members
			[JsonProperty ( )]
			public int count;

			[JsonProperty ( )]
			public List<Types.PackageDetails> entries = new List<Types.PackageDetails> ();
			#endregion Members
		}
	}
	#endregion Package

	/// <summary>
	/// Request object base class
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public abstract class RequestBase {

	}

	/// <summary>
	/// Response object base class
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class ResponseBase {

		#region Members
		/// <summary>
		/// Carries the error for any response; FaultException(ResponseBase) dereferences fault.code
		/// and fault.message, so that constructor needs fault to be non-null.
		/// </summary>
		[JsonProperty ( )]
		public ResponseFault fault;
		#endregion Members
	}

	/// <summary>
	/// Response error object
	/// </summary>
	[JsonObject ( MemberSerialization = MemberSerialization.OptIn )]
	public class ResponseFault {

		#region Members
		/// <summary>
		/// Defaults to UnexpectedError, so a fault built with the parameterless constructor still
		/// has a code.
		/// </summary>
		[JsonProperty ( )]
		public FaultCode code = FaultCode.UnexpectedError;

		[JsonProperty ( )]
		public string message;
		#endregion Members

		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		public ResponseFault () { }


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="code">Fault code</param>
		/// <param name="message">Fault message</param>
		public ResponseFault ( FaultCode code, string message = null ) {

			// init variables
			this.code = code;
			// May stay null when only a code is given.
			this.message = message;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message">Fault message</param>
		public ResponseFault ( string message )
			: this ( FaultCode.UnexpectedError, message ) { }


		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="ex">Exception</param>
		public ResponseFault ( Exception ex ) {

			// check?
			if ( ex.GetType () == typeof ( FaultException ) ) {
				// This is an exact type test: an instance of a class derived from FaultException
				// fails it and is reported as UnexpectedError. An argument whose static type is
				// FaultException binds at compile time to the more specific constructor further
				// down instead.
				code = ( ex as FaultException ).Code;
				message = ex.Message;
			}
			else {
				code = FaultCode.UnexpectedError;
				// ToString() includes the exception type, its message and its stack trace, so the
				// fault text is longer than ex.Message.
				message = ex.ToString ();
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="exception">FaultException</param>
		public ResponseFault ( FaultException exception )
			: this ( exception.Code, exception.Message ) { }
		#endregion Constructor
	}
}
