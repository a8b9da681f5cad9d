/*
 * Describes one icon of a package (id, display name, optional icon path and three pin flags), and
 * PinTo maps a PinTarget to the matching flag.
 */
using Galdezo.Json;

namespace Galdezo.Deploy
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class PackageIcon
    {
        /// <summary>
        /// ID has a private setter, so after construction only the constructor's argument sets it.
        /// </summary>
        [JsonProperty(Name="id", Required=true)]
        public string ID {get; private set;}
        [JsonProperty(Name="name", Required=true)]
        public string Name {get; set;}
        [JsonProperty(Name="icon", Ignore=IgnoreCondition.WhenNull)]
        public string Icon {get; set;}

        [JsonProperty(Name="desktop", Ignore=IgnoreCondition.IfDefaultValue)]
        public bool Desktop { get; set; }
        [JsonProperty(Name="startMenu", Ignore=IgnoreCondition.IfDefaultValue)]
        public bool StartMenu { get; set; }
        [JsonProperty(Name="taskBar", Ignore=IgnoreCondition.IfDefaultValue)]
        public bool TaskBar { get; set; }

        /// <summary>
        /// Returns the flag for the given target; any other PinTarget value, including a cast
        /// integer, yields false.
        /// </summary>
        public bool PinTo(PinTarget target)
        {
            switch(target)
            {
                case PinTarget.Start:       return StartMenu;
                case PinTarget.Taskbar:     return TaskBar;
                case PinTarget.Desktop:     return Desktop;
                default: return false;
            }
        }

        /// <summary>
        /// Only ID is set here; Name and Icon stay null and every pin flag stays false until
        /// assigned.
        /// </summary>
        public PackageIcon(string id)
        {
            this.ID = id;
        }
    }
}
