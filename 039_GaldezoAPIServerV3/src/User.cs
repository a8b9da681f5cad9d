using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;

using Galdezo.Rest;


namespace Galdezo.API.Server.V3
{
	/// <summary>
	/// Represents a user.
	/// </summary>
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.User")]
	public class User : Identity
	{
		/// <summary>
		/// Job title of the user.
		/// </summary>
		[RestProperty]
		public string JobTitle { get; protected set; }

		/// <summary>
		/// Description of the user.
		/// </summary>
		[RestProperty]
		public string Description { get; protected set; }

		/// <summary>
		/// Department the user belongs to.
		/// </summary>
		[RestProperty]
		public string Department { get; protected set; }

		/// <summary>
		/// Company the user belongs to.
		/// </summary>
		[RestProperty]
		public string Company { get; protected set; }
		
		/// <summary>
		/// Street of the user.
		/// </summary>
		[RestProperty]
		public string Street { get; protected set; }
		
		/// <summary>
		/// Postal Code of the user.
		/// </summary>
		[RestProperty]
		public string PostalCode { get; protected set; }
		
		/// <summary>
		/// City of the user.
		/// </summary>
		[RestProperty]
		public string City { get; protected set; }
		
		/// <summary>
		/// Country of the user.
		/// </summary>
		[RestProperty]
		public string Country { get; protected set; }
		
		/// <summary>
		/// E-mail address of the user.
		/// </summary>
		[RestProperty]
		public string Mail { get; protected set; }
		
		/// <summary>
		/// Telephone number of the user.
		/// </summary>
		[RestProperty]
		public string Telephone { get; protected set; }

		/// <summary>
		/// Mobile phone number of the user.
		/// </summary>
		[RestProperty]
		public string Mobile { get; protected set; }

		/// <summary>
		/// Fax number of the user.
		/// </summary>
		[RestProperty]
		public string Fax { get; protected set; }

        #region Constructor(s)

        public User()
            : base()
        {
        }

        public User(String id) : base(id)
		{
		}

        #endregion   

        #region Public Methods

        public User Patch(HashSet<string> changes)
		{
			return Patch(this, changes);
		}
		
		public User Patch(User data, HashSet<string> changes)
		{
			return client.Patch<User>(path, data, changes.ToArray());
		}

		/// <summary>
		/// Deletes this user.
		/// </summary>
		public void Delete()
		{
			client.Delete(path);
		}

        #endregion
	}
}
