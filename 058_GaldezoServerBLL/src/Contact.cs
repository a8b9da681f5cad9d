/*
 * Presents a User as a read-only identity exposed through REST. Each profile field is gated by the
 * synchronizer source: when the source reports a key such as "User.Mail" as disabled, the property
 * returns null. Name and DisplayName setters discard their values, and authorization refuses
 * Update and Create. Manager maps the user's manager to the Contact the same source holds, and the
 * photo wrapper is built once at construction.
 */
using System;
using System.IO;

using Galdezo.Cache;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Class to represent an identity.
	/// </summary>
	public class Contact : Identity
	{
		/// <summary>
		/// Supplies every value this contact exposes.
		/// </summary>
		private readonly User user;
		/// <summary>
		/// Decides which fields are visible and resolves the manager's contact.
		/// </summary>
		private readonly IdentitySource.ContactSynchronizer source;
		private readonly Galdezo.Server.BLL.ContactPhoto photo;

		[RestProperty]
		public override string ID
		{
			get
			{
				// The contact shares the user's identifier, which ContactPhoto also uses to build
				// its URL.
				return user.ID;
			}
		}

		[RestProperty]
		public override IEntity Parent
		{
			get
			{
				EnvironmentContext environment = EnvironmentContext.Current;
				// Without a current environment the zone is null and the user's own enclosing zone
				// is used.
				Zone zone = environment == null ? null : environment.Zone;

				// Check if the current environment specifies a zone.
				if(zone == null)
				{
					// No zone in current scope, so retrieve the top level zone.
					zone = user.Find<Zone>();
				}

				return zone;
			}
		}

		public override IdentityType Type
		{
			get
			{
				return IdentityType.User;
			}
		}

		[RestProperty(Searchable = true)]
		public override string Name
		{
			get
			{
				return user.Name;
			}

			// Assignments are ignored, so a REST write leaves the name unchanged.
			set
			{
			}
		}

		[RestProperty(Searchable = true)]
		public override string DisplayName
		{
			get
			{
				return user.DisplayName;
			}

			set
			{
			}
		}

		[RestProperty]
		public string Description
		{
			get
			{
				// Keys follow the pattern "User." plus the property name, as in every gated
				// property below.
				if(!source.Disabled("User.Description"))
				{
					return user.Description;
				}

				return null;
			}
		}

		[RestProperty]
		public string JobTitle
		{
			get
			{
				if(!source.Disabled("User.JobTitle"))
				{
					return user.JobTitle;
				}

				return null;
			}
		}

		[RestProperty]
		public string Department
		{
			get
			{
				if(!source.Disabled("User.Department"))
				{
					return user.Department;
				}

				return null;
			}
		}

		[RestProperty]
		public string Company
		{
			get
			{
				if(!source.Disabled("User.Company"))
				{
					return user.Company;
				}

				return null;
			}
		}

		[RestProperty]
		public string Street
		{
			get
			{
				if(!source.Disabled("User.Street"))
				{
					return user.Street;
				}

				return null;
			}
		}

		[RestProperty]
		public string PostalCode
		{
			get
			{
				if(!source.Disabled("User.PostalCode"))
				{
					return user.PostalCode;
				}

				return null;
			}
		}

		[RestProperty]
		public string City
		{
			get
			{
				if(!source.Disabled("User.City"))
				{
					return user.City;
				}

				return null;
			}
		}

		[RestProperty]
		public string Country
		{
			get
			{
				if(!source.Disabled("User.Country"))
				{
					return user.Country;
				}

				return null;
			}
		}

		[RestProperty]
		public string Mail
		{
			get
			{
				if(!source.Disabled("User.Mail"))
				{
					return user.Mail;
				}

				return null;
			}
		}

		[RestProperty]
		public string Telephone
		{
			get
			{
				if(!source.Disabled("User.Telephone"))
				{
					return user.Telephone;
				}

				return null;
			}
		}

		[RestProperty]
		public string Mobile
		{
			get
			{
				if(!source.Disabled("User.Mobile"))
				{
					return user.Mobile;
				}

				return null;
			}
		}

		[RestProperty]
		public string Fax
		{
			get
			{
				if(!source.Disabled("User.Fax"))
				{
					return user.Fax;
				}

				return null;
			}
		}

		[RestProperty]
		public ContactPhoto Photo
		{
			get
			{
				return photo;
			}
		}

		[RestProperty]
		public Contact Manager
		{
			get
			{
				if(!source.Disabled("User.Manager"))
				{
					User manager = user.Manager;
					Contact contact;

					// Null when the field is disabled, the user has no manager, or the source
					// holds no contact for the manager's ID under CacheBehavior.Valid.
					if(manager != null && source.TryGetValue(manager.ID, out contact, CacheBehavior.Valid))
					{
						return contact;
					}
				}
				return null;
			}
		}

		internal Contact(IdentitySource.ContactSynchronizer source, User user)
		{
			this.source = source;
			this.user = user;
			// Must follow the assignment of user, since ContactPhoto reads this contact's ID,
			// which comes from user.
			photo = new ContactPhoto(user.Photo, this);
		}

		#region Authorization

		protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			// Update and Create are always refused; every other action, such as Read, follows the
			// Identity rules.
			if(action.Equals(DAL.Permissions.Update) || action.Equals(DAL.Permissions.Create))
			{
				// NOONE
				return false;
			}

			return base.IsAuthorized(environment, action);
		}
		#endregion // Authorization
	}
}
