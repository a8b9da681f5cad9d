/*
 * Answers agent ping posts without needing a session. A POST with a JSON body increments the agent
 * ping counter and echoes the request's data back in the response. Any failure, such as a wrong
 * method or an unreadable body, comes back as a JSON fault with status 200, and the response is
 * always closed.
 */
using Galdezo.API.Server.V2;
using static Galdezo.API.Server.V2.Agent;
using Galdezo.Json;
using Galdezo.WebServer;
using System;
using System.Net;

namespace Galdezo.Server.BLL.WebHandlers.Agent
{
	public class Ping : RequestHandler
	{
		public Ping() : base("/agent/ping")
		{
			this.Session = false;
		}

		protected override void HandleRequest(HttpContext httpContext, EnvironmentContext context)
		{
			var httpRequest = httpContext.Request;
			var httpResponse = httpContext.Response;
			try
			{
				if (httpRequest.Method != "POST")
					throw new FaultException(FaultCode.InvalidMethod);
				var pingRequest = JsonSerializer.FromStream<PingRequest>(httpRequest.InputStream);
				if (pingRequest == null)
					throw new FaultException(FaultCode.InvalidMethod);

				// The counter only rises after the body has parsed, so rejected posts are not
				// counted.
				Database.Insights.AgentPing.Increment();

				var response = new PingResponse();
				response.data = pingRequest.data;
				httpResponse.ContentType = "application/json";
				httpResponse.StatusCode = HttpStatusCode.OK;
				JsonSerializer.ToStream(response, httpResponse.OutputStream);
			}
			catch (Exception ex)
			{
				var responseFault = new ResponseBase();
				responseFault.fault = new ResponseFault(ex);
				httpResponse.ContentType = "application/json";
				httpResponse.StatusCode = HttpStatusCode.OK;
				Galdezo.Json.JsonSerializer.ToStream(responseFault, httpResponse.OutputStream);
			}
			finally
			{
				try { httpResponse.Close(); } catch { }
			}
		}
	}
}
