/*
 * Mails one message through the zone's mail servers: Create saves the recipient, subject, body,
 * HTML flag and sender choice as JSON settings, and Execute reads them back and sends once.
 */
using System;
using Galdezo.Json;

namespace Galdezo.Server.BLL.TaskHandlers
{
	public class SendMessage : Task
	{
		[JsonObject]
		private class Input
		{
			[JsonProperty(Required = true)]
			internal string to;
			[JsonProperty()]
			internal bool fromIdentity;
			[JsonProperty()]
			internal bool htmlMessage;
			[JsonProperty()]
			internal string subject;
			[JsonProperty(Required = true)]
			internal string message;
		}

		internal static SendMessage Create(EnvironmentContext c, Zone zone, string to, string message, string subject, bool htmlMessage, bool fromIdentity)
		{
			return zone.Tasks.Create<SendMessage>(c, "Sending Message To " + to, new Input() { to = to, message = message, htmlMessage = htmlMessage, subject = subject, fromIdentity = fromIdentity });
		}

		public SendMessage(DAL.Task data) : base(data)
		{
		}

		protected override void Execute()
		{
			Input settings = JsonSerializer.FromString<Input>(data.Settings);

			Zone zone = Find<Zone>() ?? throw new InvalidOperationException("Cannot start task outside the zone context.");

			string sender = null;
			// With fromIdentity set, the task creator's mail address is the sender. A missing user
			// or a blank address leaves sender null, and that null is passed to Send unchanged.
			if (settings.fromIdentity)
			{
				User user = zone.Users.Get(CreatedBy.ID);
				sender = !string.IsNullOrWhiteSpace(user?.Mail) ? user.Mail : null;
			}

			zone.MailServers.Send(settings.to, settings.subject, settings.message, settings.htmlMessage, sender);

			Completed();
		}
	}
}
