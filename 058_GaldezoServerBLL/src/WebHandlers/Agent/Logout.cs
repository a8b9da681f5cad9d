/*
 * Handles device logout posted as JSON, and only accepts a POST whose token is an
 * AccessTokenDevice. The body decides what ends: one session id, a list of sessions, or, when
 * neither is given, the caller's own current session. Every fault, including a wrong method or
 * role, is written back as a JSON fault body with status 200, and the response is closed
 * afterwards.
 */
using Galdezo.API.Server.V2;
using static Galdezo.API.Server.V2.Agent;
using Galdezo.Json;
using Galdezo.WebServer;
using System;
using System.Net;
namespace Galdezo.Server.BLL.WebHandlers.Agent
{
	public class Logout : RequestHandler
	{
		public Logout() : base("/agent/logout")
		{
			this.SessionCookie = true;
		}

		protected override void HandleRequest(HttpContext httpContext, EnvironmentContext deviceContext)
		{
			var httpRequest = httpContext.Request;
			var httpResponse = httpContext.Response;
			try
			{
				if (httpRequest.Method != "POST")
					throw new FaultException(FaultCode.InvalidMethod);
				if (deviceContext == null || deviceContext.Token == null)
					throw new FaultException(FaultCode.NotAuthorized);
				if (!(deviceContext.Token is AccessTokenDevice))
					throw new FaultException(FaultCode.InvalidRole);
				var logoutRequest = JsonSerializer.FromStream<LogoutRequest>(httpRequest.InputStream);
				if (logoutRequest == null)
					throw new FaultException(FaultCode.InvalidMethod);
				var response = new LogoutResponse();
				// sessionId takes precedence, and sessions is only read when sessionId is absent.
				if (logoutRequest.sessionId.HasValue)
				{
					deviceContext.Device.Sessions.Logout(logoutRequest.sessionId.Value);
				}
				else if (logoutRequest.sessions != null)
				{
					foreach (var session in logoutRequest.sessions)
						deviceContext.Device.Sessions.Logout(session);
				}
				else
				{
					// With no current session this does nothing, yet the reply still reports
					// success.
					deviceContext.Session?.Delete(EnvironmentContext.System);
				}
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
