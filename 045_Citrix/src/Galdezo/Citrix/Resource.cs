/*
 * Describes one entry of a JSON listing: each property maps one lowercase JSON key to a typed
 * value, mostly URLs and text fields plus a set of boolean flags. Properties have private setters,
 * so code outside the class can read the values but cannot assign them. The class has no logic of
 * its own, so any checks or defaults for missing keys must happen where instances are used.
 */
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Citrix
{
    /// <summary>
    /// The opt-in mode means only members that carry a JsonProperty attribute take part, so a new
    /// property needs its own attribute with the exact JSON key or it stays unmapped.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class Resource
    {
        [JsonProperty(Name = "id")]
        public string ID { get; private set; }

        [JsonProperty(Name = "clienttypes")]
        public List<string> ClientTypes { get; private set; }

        [JsonProperty(Name = "iconurl")]
        public string IconURL { get; private set; }

        [JsonProperty(Name = "launchstatusurl")]
        public string LaunchStatusURL { get; private set; }

        [JsonProperty(Name = "launchurl")]
        public string LaunchURL { get; private set; }

        [JsonProperty(Name = "name")]
        public string Name { get; private set; }

        [JsonProperty(Name = "path")]
        public string Path { get; private set; }

        [JsonProperty(Name = "shortcutvalidationurl")]
        public string ShortcutValidationURL { get; private set; }

        [JsonProperty(Name = "assigndesktopurl")]
        public string AssignDesktopURL { get; private set; }

        /// <summary>
        /// Content is a boolean flag, not the entry's body text, despite the name.
        /// </summary>
        [JsonProperty(Name = "content")]
        public bool Content { get; private set; }

        [JsonProperty(Name = "description")]
        public string Description { get; private set; }

        [JsonProperty(Name = "desktopassignmenttype")]
        public string DesktopAssignmentType { get; private set; }

        [JsonProperty(Name = "desktophostname")]
        public string DesktopHostname { get; private set; }

        [JsonProperty(Name = "disabled")]
        public bool Disabled { get; private set; }

        /// <summary>
        /// IsDesktop and the desktop fields below (hostname, assignment type, assign and power-off
        /// URLs) are separate values; nothing here keeps them consistent with each other.
        /// </summary>
        [JsonProperty(Name = "isdesktop")]
        public bool IsDesktop { get; private set; }

        [JsonProperty(Name = "keywords")]
        public List<string> Keywords { get; private set; }

        [JsonProperty(Name = "mandatory")]
        public bool Mandatory { get; private set; }

        /// <summary>
        /// Position is kept as a string, so any ordering by it is by text unless callers parse it.
        /// </summary>
        [JsonProperty(Name = "position")]
        public string Position { get; private set; }

        [JsonProperty(Name = "poweroffurl")]
        public string PowerOffURL { get; private set; }

        [JsonProperty(Name = "prelaunchurl")]
        public string PreLaunchURL { get; private set; }

        [JsonProperty(Name = "recommended")]
        public bool Recommended { get; private set; }

        [JsonProperty(Name = "requiresvpn")]
        public bool RequiresVPN { get; private set; }

        [JsonProperty(Name = "requiresworkflow")]
        public bool RequiresWorkflow { get; private set; }

        [JsonProperty(Name = "subscriptionstatus")]
        public string SubscriptionStatus { get; private set; }

        [JsonProperty(Name = "subscriptionurl")]
        public string SubscriptionURL { get; private set; }

        [JsonProperty(Name = "publishername")]
        public string PublisherName { get; private set; }

        [JsonProperty(Name = "shortcuturl")]
        public string ShortcutURL { get; private set; }

        [JsonProperty(Name = "type")]
        public string Type { get; private set; }
    }
}
