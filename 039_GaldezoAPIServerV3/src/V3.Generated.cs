using System;
using Galdezo.Rest;
using Galdezo.OAuth2;

namespace Galdezo.API.Server.V3
{
	#region Root
	
	#endregion
	
	#region Entities
	
	/// <summary>
	/// The EntityRef provides a basic reference to an entity.
	/// </summary>
	[RestResource( Type = RestResourceType.Complex, Name="Galdezo.Server.BLL.NamedEntityRef" )]
	public class NamedEntityRef : EntityRef
	{
		/// <summary>
		/// Gets the name of the entity.
		/// </summary>
		[RestProperty()]
		public String Name
		{
			get;
			protected set;
		}
		
		/// <summary>
		/// Internal, so only code in this assembly can create one; instances otherwise come from
		/// server responses, where the Name values are filled in.
		/// </summary>
		internal NamedEntityRef()
		{
		}
	}
	
	/// <summary>
	/// The IdentityRef provides a basic reference to an identity.
	/// </summary>
	[RestResource( Type = RestResourceType.Complex, Name="Galdezo.Server.BLL.NamedIdentityRef" )]
	public class NamedIdentityRef : IdentityRef
	{
		/// <summary>
		/// Gets the name of the identity.
		/// </summary>
		[RestProperty()]
		public String Name
		{
			get;
			protected set;
		}
		
		/// <summary>
		/// Gets the display name of the identity.
		/// </summary>
		[RestProperty()]
		public String DisplayName
		{
			get; 
			protected set;
		}
		
		/// <summary>
		/// Public unlike NamedEntityRef's constructor, so callers outside the assembly can create
		/// an identity reference, though Name and DisplayName stay settable only from this class
		/// and subclasses.
		/// </summary>
		public NamedIdentityRef()
		{
		}
	}
	
	#endregion
}
