/*
 * Exposes a package-resource approval that a workspace requested, as a REST entity whose
 * properties read the underlying approval record. Accept and Reject first pass the authorization
 * check, which refuses to repeat the current state. They then store the new state with the acting
 * user's ID and email the workspace owner. Delete is refused by the authorization override before
 * the base check, so InternalDelete throws for that action. At full metadata, canAccept and
 * canReject annotations tell clients which actions are currently allowed.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using DAL = Galdezo.Server.DAL;

namespace Galdezo.Server.BLL
{
	public class WorkspaceApproval : Entity<Guid, Galdezo.Server.DAL.Approval>, IEntity
	{
		/// <summary>
		/// Workspace ID supplied by the constructor and used by Parent, whereas RequestedBy and
		/// SendMail look the workspace up through data.Parent.
		/// </summary>
		private readonly Guid workspace;

		[RestProperty(Searchable = true)]
		public PackageRef Package
		{
			get { return PackageRef.Get(EnvironmentContext.Current.Elevated, data.Package) as PackageRef; }
		}

		[RestProperty()]
		public ApprovalState State
		{
			get { return (ApprovalState)data.State; }
		}

		[RestProperty()]
		public DateTime RequestedAt
		{
			get { return data.RequestedAt; }
		}

		[RestProperty(Searchable = true)]
		public IdentityRef RequestedBy
		{
			get
			{
				var elevation = EnvironmentContext.Current.Elevated;
				// The requester is reported as the requesting workspace's identity; no separate
				// user stored on the approval is used.
				var ws = Entities.Get<Workspace>(elevation, data.Parent);

				return IdentityRef.Get(EnvironmentContext.System, ws.Identity, IdentityRefType.Name);
			}
		}

		[RestProperty()]
		public String Description
		{
			get { return data.Description; }
		}

		[RestProperty()]
		public DateTime? ModifiedAt
		{
			get { return data.ModifiedAt; }
		}

		[RestProperty()]
		public IdentityRef ModifiedBy
		{
			get { return IdentityRef.Get(EnvironmentContext.System, data.ModifiedBy, IdentityRefType.Name); }
		}

		[RestProperty()]
		public String ModifiedReason
		{
			get { return data.ModifiedReason; }
		}

		public override IEntity Parent
		{
			// If there is no current context, Current?.Elevated passes null to the lookup.
			get { return Entities.Get<Workspace>(EnvironmentContext.Current?.Elevated, workspace); }
		}

		internal Guid WorkspaceID
		{
			get { return workspace; }
		}

		internal WorkspaceApproval(DAL.Approval data, Guid workspace)
			: base(data)
		{
			this.workspace = workspace;
		}

		protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
		{
			// Indicates if the current user can accept or reject the request.
			if (request.Metadata == ODataMetadataLevel.Full)
			{
				// The session is null here when it is not an EnvironmentContext, and that null
				// goes into the authorization checks.
				var context = request.Session as EnvironmentContext;

				yield return new RestBooleanAnnotation(@"canAccept", Authorized(context, "Accept"));
				yield return new RestBooleanAnnotation(@"canReject", Authorized(context, "Reject"));
			}

			foreach (var annotation in base.GetAnnotations(request))
			{
				yield return annotation;
			}
		}

		protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			// Only repeating the current state is blocked: a rejected request can still be
			// accepted and an accepted one rejected, subject to the base check.
			if (action.Equals("Accept"))
			{
				// If this request is already accepted, it cannot be accepted again.
				if (State == ApprovalState.Accepted)
					return false;
            }

			if (action.Equals("Reject"))
			{
				// If this request is already rejected, it cannot be rejected again.
				if (State == ApprovalState.Rejected)
					return false;
            }

			if (action.Equals("Delete"))
			{
				//Disable for all users.
				return false;
			}

			return base.IsAuthorized(environment, action);
		}

		private void SendMail(String message, String subject = "Resource request status update")
		{
			var elevated = EnvironmentContext.Current?.Elevated;

			using (new EnvironmentScope(elevated))
			{
				var ws = Entities.Get<Workspace>(elevated, data.Parent);

				// The elevated context's zone is used first, otherwise the workspace's parent if
				// it is a Zone. With no zone, or an owner with a blank address, the method returns
				// without sending.
				var zone = elevated?.Zone ?? ws?.Parent as Zone;
				var owner = ws?.User;

				if (zone == null || String.IsNullOrWhiteSpace(owner?.Mail))
					return;

				zone.MailServers.Send(owner.Mail, subject, message);
			}
		}

		[RestOperation(Type = RestOperationKind.Action)]
		public void Accept(RestRequestContext request)
		{
			var current = request.Session as EnvironmentContext;
			var user = current?.User;

			if (!Authorized(request.Session as EnvironmentContext, "Accept"))
				throw new RestAccessDeniedException();

			// The state is stored as a byte, and the modifier ID is null when the session has no
			// user.
			DAL.Approvals.Modify(data.ID, (byte)ApprovalState.Accepted, user?.ID);

			// The mail is sent after the record is modified, so the state change stays even when
			// no mail goes out.
			SendMail($"Dear GALDEZO customer, \n\r\n\rYour Resource request for package \"{Package?.Name}\" has been accepted by {user?.DisplayName ?? user?.Name}");
		}

		[RestOperation(Type = RestOperationKind.Action)]
		public void Reject(RestRequestContext request, String reason = null)
		{
			var current = request.Session as EnvironmentContext;
			var user = current?.User;

			if (!Authorized(request.Session as EnvironmentContext, "Reject"))
				throw new RestAccessDeniedException();

			DAL.Approvals.Modify(data.ID, (byte)ApprovalState.Rejected, user?.ID, reason);

			// The reason is included as given, so a missing reason leaves the text after "Reason:"
			// empty.
			SendMail($"Dear GALDEZO customer, \n\r\n\rYour Resource request for package \"{Package?.Name}\"has been rejected by {user?.DisplayName ?? user?.Name}. Reason: {reason}");
		}

		protected override void InternalDelete(EnvironmentContext context)
		{
			if (!Authorized(context, "Delete"))
				throw new RestAccessDeniedException();

			DAL.Approvals.Remove(data.ID);
		}
	}
}
