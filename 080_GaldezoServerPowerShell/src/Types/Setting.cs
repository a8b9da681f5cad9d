/*
 * Wraps an API setting keyed by a string ID, alongside its Inherited and Force flags. Value is
 * typed as object, so its runtime type comes from the wrapped data.
 */
namespace Galdezo.Server.PowerShell.Types
{
    public class Setting : Entity<string>
    {
        private readonly API.Server.V3.Setting _data;

        public object Value => _data.Value;

        public bool Inherited => _data.Inherited;

        public bool Force => _data.Force;

        internal Setting(API.Server.V3.Setting data) : base(data.ID)
        {
            _data = data;
        }

        internal API.Server.V3.Setting GetData()
        {
            return _data;
        }
    }
}
