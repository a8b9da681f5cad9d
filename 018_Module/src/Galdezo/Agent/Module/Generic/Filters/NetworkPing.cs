using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Galdezo.Agent.Shared;

namespace Galdezo.Agent.Module.Generic.Filters;

public sealed class NetworkPing : FilterHandler<NetworkPing.Data>
{
	public sealed class Data : ContextData
	{
		public PingBehavior Behavior { get; init; } = PingBehavior.FirstSuccess;
		public string Host { get; init; }
		public int Timeout { get; init; } = 1000;
		public int Count { get; init; } = 1;
		public string Payload { get; init; } = string.Empty;
	}

	public enum PingBehavior
	{
		FirstSuccess = 1,

		SuccessAverage = 2,

		Default = FirstSuccess
	}

	public override IEnumerable<FilterContextHandler> Create(FilterExecuteContext context)
	{
		yield return new FilterContextHandler(context.Filter.Context, ctx =>
		{
			Ping ping = new Ping();
			PingOptions pingOptions = new PingOptions() { DontFragment = true };
			byte[] buffer = Encoding.ASCII.GetBytes(ctx.Data.Payload);
			string host = ctx.Variables.Parse(ctx, ctx.Data.Host, true);

			if (string.IsNullOrWhiteSpace(host))
			{
				return -1;
			}

			int totalTime = 0;
			int count = 0;
			for (int i = 0; i < ctx.Data.Count; i++)
			{
				try
				{
					var pingReply = ping.Send(host, ctx.Data.Timeout, buffer, pingOptions);
					if (pingReply.Status == IPStatus.Success)
					{
						if (ctx.Data.Behavior == PingBehavior.FirstSuccess)
						{
							return pingReply.RoundtripTime;
						}
						totalTime += (int)pingReply.RoundtripTime;
						++count;
					}
				}
				catch
				{
					// ignored
				}

				if (i + 1 < ctx.Data.Count)
				{
					Thread.Sleep(1000);
				}
			}

			if (count == 0)
			{
				return -1;
			}
			return Math.Round((float)totalTime / count, 0);
		});
	}
}
