/*
 * Wraps an API team permission, pairing an identity with the privilege read from the wrapped
 * object. The identity is converted once through Identity.NewEntity, and the as cast leaves
 * Identity null when the conversion returns another type.
 */
using APITeamPermission = Galdezo.API.Server.V3.TeamPermission;
using APITeamPrivilege = Galdezo.API.Server.V3.TeamPrivilege;

namespace Galdezo.Server.PowerShell.Types
{
    public class TeamPermission : Entity<string>
    {
        private readonly APITeamPermission _data;

        private readonly Identity _identity;

        public Identity Identity => _identity;

        public APITeamPrivilege Privilege => _data.Privilege;

        internal TeamPermission(APITeamPermission data) : base(data.ID)
        {
            _data = data;
            _identity = Identity.NewEntity(data.Identity) as Identity;
        }

        internal APITeamPermission GetData()
        {
            return _data;
        }
    }
}
