using Galdezo.Json;
using Galdezo.Rest;
using System;

namespace Galdezo.Server.BLL {
	/// <summary>
	///   Describes the Context of <see cref="Connector"/> operations.
	/// </summary>
	public class ConnectorContext : Galdezo.Server.Connector.ConnectorContext {

		/// <summary>
		///   The originating <see cref="Zone"/>.
		/// </summary>
		internal Zone Zone { get; }

		/// <summary>
		///   The <see cref="Galdezo.Common.Progress"/> of the execution.
		/// </summary>
		internal Galdezo.Common.Progress Progress { get; }

		/// <summary>
		///   Instantiates a derived instace of <see cref="ConnectorContext"/> from an existing <see cref="ConnectorContext"/>.
		/// </summary>
		/// <param name="context">Context to create new instance from.</param>
		/// <param name="progress">Progress of the execution.</param>
		protected ConnectorContext(ConnectorContext context, Galdezo.Common.Progress progress) {
			Progress = progress;
			ConnectorID = context.ConnectorID;
			ConnectorVersion = context.ConnectorVersion;
			Zone = context.Zone;
			ZoneID = context.ZoneID;
		}

		/// <summary>
		///   Instantiates an instance of <see cref="ConnectorContext"/> from a <see cref="Connector"/> instance.
		/// </summary>
		/// <param name="connector"><see cref="Connector"/> to create new instance from.</param>
		public ConnectorContext(Connector connector) : this(connector, new Galdezo.Common.Progress()) { }

		/// <summary>
		///   Instantiates an instance of <see cref="ConnectorContext"/> from a <see cref="Connector"/> instance.
		/// </summary>
		/// <param name="connector"><see cref="Connector"/> to create new instance from.</param>
		/// <param name="progress">Progress of the execution.</param>
		public ConnectorContext(Connector connector, Galdezo.Common.Progress progress) {
			Progress = progress;
			ConnectorID = connector.ID;
			ConnectorVersion = connector.ObjectVersion;
			Zone = connector.Parent as Zone;
			ZoneID = Zone.ID;
		}

		/// <summary>
		///   Creates a new access token for the specified resource.
		/// </summary>
		/// <param name="resourceId">Id of the resource to create access token for.</param>
		/// <param name="expiresAfter">Amount of minutes until the access token expires.</param>
		/// <returns>Access token for the specified resource.</returns>
		public override string CreateAccessToken(Guid resourceId, Int32 expiresAfter) => Zone?.License?.GetAccessToken(resourceId);
	}
}
