using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Email notification settings for a scheduled task.
    /// </summary>
    [RestResource]
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ScheduledTaskEmailNotification
    {
        /// <summary>
        /// Gets or sets the value indicating whether the notification is enabled or not.
        /// </summary>
        [RestProperty]
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the recipients of the notifications.
        /// </summary>
        [RestProperty]
        public string[] Recipients { get; set; } = new string[0];

        /// <summary>
        /// Gets or sets a value indicating whether the notification should always be sent, or only when the execution fails.
        /// </summary>
        [RestProperty]
        public bool Always { get; set; }
    }
}
