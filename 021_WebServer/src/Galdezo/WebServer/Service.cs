/*
 * Hosts a Kestrel server and routes each request to a registered handler. Prefixes define the
 * listeners and which of them sit behind TLS offloading. Start builds the host through Startup,
 * which sends every request to HandleHttpContext. That method resolves the listener's offloading
 * port, picks a handler and passes a wrapped context to HandleRequestAsync. HandleRequestAsync
 * runs the session lookup, BeginRequest, the handler and EndRequestAsync, and turns failures into
 * status codes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace Galdezo.WebServer
{
	public abstract class Service
	{
		public class Startup
		{
			public void ConfigureServices(IServiceCollection services)
			{
				services.AddResponseCompression(delegate(ResponseCompressionOptions x)
				{
					x.EnableForHttps = true;
					x.Providers.Add<BrotliCompressionProvider>();
					x.Providers.Add<GzipCompressionProvider>();
				});
			}

			/// <summary>
			/// The Service parameter is resolved from the container, where Start registers this
			/// instance as a singleton. Compression is added before WebSockets, and both come
			/// before the terminal Run.
			/// </summary>
			public void Configure(IApplicationBuilder app, Service service)
			{
				app.UseResponseCompression();
				app.UseWebSockets();
				app.Run(service.HandleHttpContext);
			}
		}

		private readonly List<RequestHandlerAsync> dynamicHandlers = new List<RequestHandlerAsync>(4);

		private readonly Dictionary<string, RequestHandlerAsync> handlers = new Dictionary<string, RequestHandlerAsync>(16, StringComparer.OrdinalIgnoreCase);

		private readonly List<ServicePrefix> prefixes = new List<ServicePrefix>(4);

		/// <summary>
		/// Maps a listener key, the address hash XOR the port, to the offloading port reported to
		/// requests on that listener.
		/// </summary>
		private readonly Dictionary<int, ushort> offloadings = new Dictionary<int, ushort>();

		private CancellationTokenSource tokenSource = new CancellationTokenSource();

		private CancellationToken token = CancellationToken.None;

		private static readonly int anyAddressHash = IPAddress.Any.GetHashCode();

		private RequestHandlerAsync default_;

		private IWebHost webHost;

		protected Service()
		{
		}

		public void AddPrefix(ServicePrefix prefix)
		{
			prefixes.Add(prefix);
		}

		public void Start()
		{
			webHost = new WebHostBuilder().SuppressStatusMessages(suppressStatusMessages: true).ConfigureLogging(delegate(ILoggingBuilder logging)
			{
				logging.SetMinimumLevel(LogLevel.None);
			}).UseStartup<Startup>()
				.ConfigureServices(delegate(IServiceCollection services)
				{
					services.AddSingleton(this);
				})
				.UseKestrel(delegate(KestrelServerOptions kestrel)
				{
					kestrel.AllowSynchronousIO = true;
					kestrel.AddServerHeader = false;
					// Prefixes are read while the host is built, so AddPrefix calls made after
					// Start do not change the listeners.
					foreach (ServicePrefix prefix in prefixes)
					{
						if (!(prefix is ServiceSecurePrefix serviceSecurePrefix))
						{
							kestrel.Listen(prefix.Address, prefix.Port);
						}
						else
						{
							kestrel.Listen(prefix.Address, prefix.Port, delegate(ListenOptions listen)
							{
								listen.UseHttps(serviceSecurePrefix.Certificate);
							});
						}
						if (prefix.OffloadingPort != 0)
						{
							offloadings[prefix.Address.GetHashCode() ^ prefix.Port] = prefix.OffloadingPort;
						}
					}
				})
				.Build();
			// Each Start creates a fresh token source, so Stop has a token to cancel for that run;
			// requests receive this token through their contexts.
			tokenSource = new CancellationTokenSource();
			token = tokenSource.Token;
			webHost.Start();
		}

		public void Stop()
		{
			tokenSource.Cancel();
			// Cancelling first signals in-flight handlers, then the host gets one second to shut
			// down. Stop needs a prior Start because webHost is assigned only there.
			webHost.StopAsync(TimeSpan.FromSeconds(1.0)).GetAwaiter().GetResult();
		}

		public void RegisterHandler(RequestHandlerAsync requestHandler)
		{
			if (requestHandler.Dynamic)
			{
				dynamicHandlers.Add(requestHandler);
			}
			else
			{
				// A later handler with the same path, compared case-insensitively, replaces the
				// earlier one.
				handlers[requestHandler.Path] = requestHandler;
			}
		}

		public void SetDefaultHandler(RequestHandlerAsync requestHandler)
		{
			default_ = requestHandler;
		}

		internal RequestHandlerAsync FindHandler(string path)
		{
			// Dynamic handlers are tried in registration order before the exact-path table, so the
			// first match shadows any static handler. If nothing matches, the default handler is
			// returned, which may be null and then leads to a 404.
			foreach (RequestHandlerAsync dynamicHandler in dynamicHandlers)
			{
				if (dynamicHandler.Match(path))
				{
					return dynamicHandler;
				}
			}
			if (handlers.TryGetValue(path, out var value))
			{
				return value;
			}
			return default_;
		}

		public virtual Task<object> GetSessionAsync(HttpContext httpContext, RequestHandlerAsync handler)
		{
			return Task.FromResult((object)null);
		}

		protected virtual void BeginRequest(HttpContext httpContext)
		{
		}

		private async Task HandleRequestAsync(HttpContext httpContext, RequestHandlerAsync handler)
		{
			if (handler != null)
			{
				try
				{
					try
					{
						if (handler.Session && httpContext.Session == null)
						{
							httpContext.Session = await GetSessionAsync(httpContext, handler).ConfigureAwait(false);
						}
						BeginRequest(httpContext);
						await handler.ExecuteRequestAsync(httpContext).ConfigureAwait(false);
					}
					catch
					{
						try
						{
							// Each recovery step has its own empty catch, so a failing status
							// change does not prevent the Close attempt and no exception leaves
							// the method.
							httpContext.Response.StatusCode = HttpStatusCode.InternalServerError;
						}
						catch
						{
						}
						try
						{
							httpContext.Response.Close();
						}
						catch
						{
						}
					}
				}
				finally
				{
					try
					{
						await EndRequestAsync(httpContext).ConfigureAwait(false);
					}
					catch
					{
					}
				}
			}
			else
			{
				httpContext.Response.StatusCode = HttpStatusCode.NotFound;
			}
			try
			{
				// Close runs on every path, including after the catch block has already closed; an
				// exception from this second close is swallowed.
				httpContext.Response.Close();
			}
			catch
			{
			}
		}

		protected virtual Task EndRequestAsync(HttpContext httpContext)
		{
			return Task.CompletedTask;
		}

		private async Task HandleHttpContext(Microsoft.AspNetCore.Http.HttpContext context)
		{
			await Task.Yield();

			ConnectionInfo connection = context.Connection;
			if (!offloadings.TryGetValue((connection.LocalIpAddress?.GetHashCode() ?? 0) ^ connection.LocalPort, out ushort value) && !offloadings.TryGetValue(anyAddressHash ^ connection.LocalPort, out value))
			{
				value = 0;
			}
			RequestHandlerAsync handler = FindHandler(context.Request.Path);
			// Only an authenticated identity is passed on; otherwise the context gets null.
			var httpContext = new AdaptedHttpContext(context, (context.User.Identity?.IsAuthenticated ?? false) ? context.User.Identity : null, value, token);
			await HandleRequestAsync(httpContext, handler).ConfigureAwait(false);
		}
	}
}
