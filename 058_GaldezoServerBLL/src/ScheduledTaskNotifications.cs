using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Settings for notifications for a scheduled task.
    /// </summary>
    [RestResource]
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ScheduledTaskNotifications
    {
        /// <summary>
        /// Gets or sets the email notifications to fire.
        /// </summary>
        [RestProperty]
        public ScheduledTaskEmailNotification Email { get; set; } = new ScheduledTaskEmailNotification();
    }
}
