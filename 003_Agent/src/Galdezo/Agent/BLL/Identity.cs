/*
 * Exposes a stored identity's ID and name fields as a top-level entity, and hands out a reference
 * built once at construction.
 */
using System.Runtime.CompilerServices;

using Galdezo.Agent.DAL;
using Galdezo.Agent.Shared;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL;



public sealed class Identity : Entity<string>
{
	private readonly Galdezo.Agent.DAL.Identity m_dao;
	private readonly IdentityRef m_ref;

	public override string ID => m_dao.ID;

	internal string Domain
	{
		get
		{
			int domainStart = ID.IndexOf(':')+1;
			int domainEnd = ID.IndexOf('\\');

			if (domainStart > domainEnd)
			{
				domainStart = 0;
			}

			if (domainEnd > 0)
			{
				return ID.Substring(domainStart, domainEnd - domainStart);
			}
			else
			{
				return null;
			}
		}
	}


	[RestProperty]
	public string UserPrincipalName => m_dao.UserPrincipalName;

	[RestProperty]
	public string Name => m_dao.Name;

	[RestProperty]
	public string DisplayName => m_dao.DisplayName;

	[RestProperty]
	public string Mail => m_dao.Mail;

	public override Entity Parent => null;





	internal Identity( Galdezo.Agent.DAL.Identity dao )
	{
		m_dao = dao;
		m_ref = new IdentityRef(dao.ID, dao.Name, dao.DisplayName, dao.Mail);
	}




	public IdentityRef AsReference()
	{
		return m_ref;
	}
}
