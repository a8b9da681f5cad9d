/*
 * Wraps a stored user record as a business-layer user for the local identity source, passing most
 * properties straight through to that record. The ID is built once at construction. A password
 * assigned through Password stays in memory until InternalCommit checks it, hashes it and saves it
 * with the record. Commit adds or modifies the record depending on its object state. Commit and
 * delete both check authorization first and then expire the parent provider's cache.
 */
using System;
using System.Collections.Generic;
using Galdezo.Rest;
using Galdezo.DAL;
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;
using DalUser = Galdezo.Server.DAL.User;
using Users = Galdezo.Server.DAL.Users;

namespace Galdezo.Server.IdentitySource.Local
{
	public class User : Server.BLL.User
	{
		private readonly DalUser m_user;
		private Provider m_parent;
		private string m_password;
		private readonly string m_id;

		public User()
		{
			m_user = new DalUser ();

			// For example, a record ID of 5 yields the ID "local-5".
			m_id = string.Intern ("local-" + m_user.ID);
		}

		internal User(Provider parent, DalUser user)
		{
			m_parent = parent;
			m_user = user;

			m_id = string.Intern ("local-" + m_user.ID);
		}

		public override string ID
		{
			get
			{
				return m_id;
			}
		}

		public override string Name
		{
			get
			{
				return m_user.Username;
			}

			set
			{
				m_user.Username = value;
			}
		}

		public override string UserPrincipalName
		{
			get
			{
				return m_user.Mail;
			}

			set
			{
				throw new NotImplementedException();
			}
		}

		public override string DisplayName
		{
			get
			{
				return m_user.DisplayName;
			}

			set
			{
				m_user.DisplayName = value;
			}
		}

		public override string Mail
		{
			get
			{
				return m_user.Mail;
			}

			set
			{
				m_user.Mail = value;
			}
		}

		public override IEntity Parent
		{
			get
			{
				return m_parent;
			}
		}

		internal Provider IdentitySource
		{
			get
			{
				return m_parent;
			}

			set
			{
				m_parent = value;
			}
		}

		public override string Password
		{
			set
			{
				m_password = value;
			}
		}

		public override IEnumerable<Group> MemberOf
		{
			get
			{
				// Membership comes only from the parent provider, so each user reports exactly one
				// group: the provider's default group.
				yield return m_parent.DefaultGroup;
			}
		}

		protected override void InternalDelete (EnvironmentContext context)
		{
			if (!Authorized (context, Bll.UserDeleteAction))
				throw new RestAccessDeniedException ();

			// The record is removed by its ID even when there is no parent; only the cache step is
			// skipped then.
			Users.Remove (m_user.ID);

			if (m_parent != null)
			{
				m_parent.ExpireCache ();
			}
		}

		protected override void ChangePassword(string current, string password)
		{
			// Both the new and the current password are hashed before the call, and a false result
			// becomes a bad request aimed at the current field.
			bool changed = Users.ChangePassword (m_user.ID, Provider.HashPassword (password), Provider.HashPassword (current));

			if (!changed)
			{
				throw new RestBadRequestException ("Invalid current password.")
				{
					Target = "current"
				};
			}
		}

		protected override void InternalCommit (EnvironmentContext context)
		{
			// A New object state selects the create action, and any other state selects the modify
			// action.
			if (!Authorized (context, m_user.ObjectState == DataObjectState.New ? Bll.UserCreateAction : Bll.UserModifyAction))
				throw new RestAccessDeniedException ();

			if (m_parent == null)
				throw new RestBadRequestException();

			// A pending password must pass VerifyPasswordChange and is stored only as its hash; a
			// new user without one is rejected.
			if (m_password != null)
			{
				VerifyPasswordChange (m_password, false, "password");

				m_user.Password = Provider.HashPassword (m_password);
			}
			else if (m_user.ObjectState == DataObjectState.New)
			{
				throw new RestBadRequestException("Cannot supply current password on creation")
				{
					Target = "password"
				};
			}

			// ParentId is copied onto the record on every commit, tying it to the owning provider.
			m_user.Parent = m_parent.ParentId;

			try
			{
				if (m_user.ObjectState == DataObjectState.New)
				{
					Users.Add (m_user);
				}
				else
				{
					Users.Modify (m_user);
				}

				if (m_parent != null)
				{
					m_parent.ExpireCache ();
				}
			}
			catch (DalException ex)
			{
				// Duplicate errors from the store become a REST duplicate-resource error, and
				// other DAL errors propagate unchanged.
				if (ex is DalDuplicateException)
				{
					throw new RestDuplicateResourceException (ex.Message);
				}

				throw;
			}
		}
	}
}
