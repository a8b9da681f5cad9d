/*
 * Wraps an API team with a Guid ID. Name and description are read live, but the icon is converted
 * once at construction, so it does not follow later changes to data.Icon.
 */
using System;
using APITeam = Galdezo.API.Server.V3.Team;

namespace Galdezo.Server.PowerShell.Types
{
    public class Team : Entity<Guid>
    {
        private readonly APITeam _data;

        private readonly Content _icon;

        public string Name => _data.Name;

        public Content Icon => _icon;

        public string Description => _data.Description;

        internal Team(APITeam data) : base(data.ID)
        {
            _data = data;
            _icon = Content.fromApi(data.Icon);
        }

        internal APITeam GetData()
        {
            return _data;
        }
    }
}
