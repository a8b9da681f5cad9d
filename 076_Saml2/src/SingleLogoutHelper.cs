/*
 * Works out and carries out SAML single logout for a user's session with the identity provider.
 * GetLogoutActions reads the session's per-service-provider entries, builds one logout action for
 * each live entry and prunes stale ones. HandleSloRequest then handles each step of the exchange:
 * it sends an IdP-started LogoutRequest, answers an SP-started LogoutRequest at once or after a
 * full-logout redirect, and records the outcome of an SP's LogoutResponse. Each path that changes
 * session data ends with session.Commit() so the change persists.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using Galdezo.Cache;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.Auth;
using static Galdezo.Server.Auth.SLO;
using Galdezo.Server.BLL;
using Galdezo.Server.IdentityProvider.Saml2;
using Galdezo.WebServer;
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;

internal static class SingleLogoutHelper
{
	/// <summary>
	/// Returns an empty list for a null session. Entries that are no longer valid or have no usable
	/// logout route are removed from the session as a side effect.
	/// </summary>
	internal static IEnumerable<LogoutAction> GetLogoutActions(Session session)
	{
		List<LogoutAction> logoutActions = new List<LogoutAction>();
		if (session == null)
		{
			return logoutActions;
		}
		// Reads the zone from the caller's context first, because the scope below switches the
		// current environment to the system one.
		Zone zone = EnvironmentContext.Current.Zone;
		using (new EnvironmentScope(EnvironmentContext.System))
		{
			List<string> keysToRemove = new List<string>();
			foreach (KeyValuePair<string, object> datum in session.Data)
			{
				try
				{
					// Only entries whose key has the matching prefix and whose value is a
					// ServiceProviderSession are considered. Any exception for an entry, such as a
					// malformed key, is swallowed by the catch below, and the loop moves on to the
					// next entry.
					if (!datum.Key.StartsWith(StringDecryptor.Decrypt("攼䶯優嫝刘使峸帩", 60003)) || !(datum.Value is ServiceProviderSession serviceProviderSession))
					{
						continue;
					}
					// The key is parsed by position. Characters 19 to 54 hold the provider GUID,
					// which is 36 characters in its default string form. After one separator
					// character, everything from index 56 on is the service provider GUID.
					Provider provider = zone.IdentityProviders.Get(Guid.Parse(datum.Key.Substring(19, 36)), CacheBehavior.Fresh, CacheAccess.Read) as Provider;
					if (provider == null)
					{
						continue;
					}
					ServiceProvider serviceProvider = provider.ServiceProviders.Get(Guid.Parse(datum.Key.Substring(56)), CacheBehavior.Default, CacheAccess.Default);
					if (serviceProvider == null)
					{
						continue;
					}
					if (!serviceProviderSession.IsValid)
					{
						keysToRemove.Add(datum.Key);
					}
					else if (serviceProvider.CustomLogoutEnabled)
					{
						// Custom logout does not need this SAML session entry, so NeedSession is
						// false and the entry is queued for removal right away.
						logoutActions.Add(new LogoutAction
						{
							Name = serviceProvider.Name,
							DisplayName = serviceProvider.Name,
							Id = serviceProvider.ID.ToString(),
							Url = serviceProvider.CustomLogoutUrl,
							Secure = serviceProvider.CustomLogoutSecure,
							EmbeddedSupported = serviceProvider.EmbeddedLogoutSupported,
							Reporting = serviceProvider.CustomLogoutReporting,
							NeedSession = false
						});
						keysToRemove.Add(datum.Key);
					}
					else if (TryGetSloUrl(serviceProvider, out var binding, out var sloUrl))
					{
						// SAML logout keeps the entry (NeedSession true), because sending the
						// LogoutRequest later reads its NameID and session indexes. The URL points
						// back into this provider with the provider ID and service provider ID
						// embedded.
						logoutActions.Add(new LogoutAction
						{
							Name = serviceProvider.Name,
							DisplayName = serviceProvider.Name,
							Id = serviceProvider.ID.ToString(),
							Url = StringDecryptor.Decrypt("ά£傭", 60710) + provider.ID.ToString() + StringDecryptor.Decrypt("ⶫ䱈嶦妫㮊垬噅愿㠘", 60342) + serviceProvider.ID,
							Secure = (binding == SAMLIdentifiers.Binding.SOAP || sloUrl.StartsWith(StringDecryptor.Decrypt("仴の哄珊庭剋䴗帔", 62221))),
							EmbeddedSupported = serviceProvider.EmbeddedLogoutSupported,
							Reporting = true,
							NeedSession = true
						});
					}
					else
					{
						// The service provider has neither a custom logout nor an SLO URL, so the
						// entry can never be logged out and is dropped.
						keysToRemove.Add(datum.Key);
					}
				}
				catch
				{
				}
			}
			// Removal waits until enumeration has finished so that session.Data is not changed
			// while it is being iterated.
			foreach (string item in keysToRemove)
			{
				session.RemoveDataObject(item);
			}
			// Commits only when something was actually removed.
			if (keysToRemove.Count > 0)
			{
				session.Commit();
			}
		}
		return logoutActions;
	}

	/// <summary>
	/// An HTTP-POST URL wins over an HTTP-Redirect URL when both are set. If neither is set, the
	/// method returns false with binding Unknown and a null URL.
	/// </summary>
	private static bool TryGetSloUrl(ServiceProvider serviceProvider, out SAMLIdentifiers.Binding binding, out string sloUrl)
	{
		if (!string.IsNullOrEmpty(serviceProvider.SloHttpPostUrl))
		{
			sloUrl = serviceProvider.SloHttpPostUrl;
			binding = SAMLIdentifiers.Binding.HTTPPost;
			return true;
		}
		if (!string.IsNullOrEmpty(serviceProvider.SloHttpRedirectUrl))
		{
			sloUrl = serviceProvider.SloHttpRedirectUrl;
			binding = SAMLIdentifiers.Binding.HTTPRedirect;
			return true;
		}
		binding = SAMLIdentifiers.Binding.Unknown;
		sloUrl = null;
		return false;
	}

	/// <summary>
	/// Builds a LogoutRequest naming the user through the NameID stored in the service provider
	/// session, signs it with the provider's certificate and sends it over the chosen binding. It
	/// throws a 500 RestException if the service provider has no SLO URL.
	/// </summary>
	private static void SendLogoutRequest(HttpResponseWrapper response, Provider provider, ServiceProvider serviceProvider, ServiceProviderSession serviceProviderSession, string issuer)
	{
		LogoutRequest logoutRequest = new LogoutRequest();
		logoutRequest.Issuer = new Issuer(issuer);
		// The request expires five minutes after it is built, in UTC.
		logoutRequest.NotOnOrAfter = DateTime.UtcNow.AddMinutes(5.0);
		if (!TryGetSloUrl(serviceProvider, out var binding, out var sloUrl))
		{
			throw new RestException(HttpStatusCode.InternalServerError, StringDecryptor.Decrypt("ı㥿㒒㩦垕", 57736), StringDecryptor.Decrypt("ı⬳䐴㧯䦸営勮䲿批㉲奺掬儗格跴妹㽪㽱朎垤坾㠧䆰", 62103));
		}
		logoutRequest.Destination = sloUrl;
		logoutRequest.NameID = new NameID(serviceProviderSession.NameId)
		{
			Format = Provider.GetNameIdFormatString(serviceProviderSession.NameIdFormat),
			NameQualifier = issuer,
			SPNameQualifier = serviceProvider.EntityId
		};
		// Update runs before the session keys are read. Each remaining key becomes a SessionIndex,
		// so the request covers every session the service provider holds for this user.
		serviceProviderSession.Update();
		foreach (KeyValuePair<string, DateTime?> session in serviceProviderSession.Sessions)
		{
			logoutRequest.SessionIndexes.Add(new SessionIndex(session.Key));
		}
		SamlBindingHelper.SendRequestMessage(response, provider.SigningCertificate, logoutRequest.ToXml(), binding, sloUrl, "");
	}

	/// <summary>
	/// Picks the binding with the same POST-over-Redirect rule as TryGetSloUrl. InResponseTo and
	/// RelayState are copied from the original request so the service provider can match this reply
	/// to it.
	/// </summary>
	private static void SendLogoutResponse(HttpResponseWrapper response, Provider provider, ServiceProvider serviceProvider, SloRequestData requestData, string statusCode, string statusMessage, string issuer)
	{
		string sloUrl;
		SAMLIdentifiers.Binding binding;
		if (!string.IsNullOrEmpty(serviceProvider.SloHttpPostUrl))
		{
			sloUrl = serviceProvider.SloHttpPostUrl;
			binding = SAMLIdentifiers.Binding.HTTPPost;
		}
		else
		{
			if (string.IsNullOrEmpty(serviceProvider.SloHttpRedirectUrl))
			{
				throw new RestException(HttpStatusCode.InternalServerError, StringDecryptor.Decrypt("ı㢼⎽毱嫿种啯嚵前㡓坨䡕儲氢䔩獭薛䛭峩尰卣巽佂放说殨涟㔥嘷娎附", 61737), StringDecryptor.Decrypt("ı⬳䐴㧯䦸営勮䲿批㉲奺掬儗格跴妹㽪㽱朎垤坾㠧䆰", 59659));
			}
			sloUrl = serviceProvider.SloHttpRedirectUrl;
			binding = SAMLIdentifiers.Binding.HTTPRedirect;
		}
		LogoutResponse logoutResponse = new LogoutResponse();
		logoutResponse.Issuer = new Issuer(issuer);
		logoutResponse.Status = new Status(statusCode, statusMessage);
		logoutResponse.InResponseTo = requestData.MessageId;
		logoutResponse.Destination = sloUrl;
		XmlElement xml = logoutResponse.ToXml();
		SamlBindingHelper.SendResponseMessage(response, provider.SigningCertificate, xml, binding, sloUrl, requestData.RelayState);
	}

	/// <summary>
	/// Dispatches on a query-string parameter. "SPInitiated" starts logout toward one service
	/// provider, and "Return" completes a deferred reply. Any other value is treated as an inbound
	/// SAML message.
	/// </summary>
	public static void HandleSloRequest(HttpContext context, EnvironmentContext environment, Provider provider)
	{
		HttpListenerRequestWrapper request = new HttpListenerRequestWrapper(context.Request);
		HttpResponseWrapper responseWrapper = new HttpResponseWrapper(context.Response);
		Uri url = context.Request.Url;
		// The issuer is the request's scheme and host followed by the provider's relative base
		// URL. If the request URL is null, only the relative part remains.
		string issuer = ((url != null) ? url.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped) : null) + provider.RelativeBaseUrl;
		Session session = SessionHelper.GetOrCreateSession(environment, true);
		SessionHelper.SetCookie(session, context);
		switch (context.Request.QueryString.Get(StringDecryptor.Decrypt("馥粭忇", 58814)))
		{
		case "SPInitiated":
		{
			if (!Guid.TryParse(context.Request.QueryString.Get(StringDecryptor.Decrypt("ᶣ䯭䲒㷷ذ許荕槠泃拑∅", 57391)), out var serviceProviderId) || provider.GetServiceProvider(serviceProviderId) is not ServiceProvider serviceProvider)
			{
				throw new RestException(HttpStatusCode.InternalServerError, StringDecryptor.Decrypt("稕రᾄ仫弽ίᚺᚍ劂䡝彸ῠ磞", 57898), StringDecryptor.Decrypt("どಽ㝇㨃ࠚᔁᔎ㵎䌂曬厏ཤ", 60540));
			}
			LogManager.Write(LogLevel.Debug, StringDecryptor.Decrypt("輝乛ダ䉽段窦叹仇㒻", 57847), serviceProvider.EntityId);
			// With no session entry for this service provider there is nothing to log out, so the
			// action is reported as Skipped instead of sending a request.
			ServiceProviderSession sessionData = session.GetDataObject<ServiceProviderSession>(StringDecryptor.Decrypt("嘤↪嗦䓥⪝坚䕛㕱馹嶽屣牟", 59980) + provider.ID.ToString() + StringDecryptor.Decrypt("ɱ→繓㭃⭓䶜ࢾ冰⹞瘱怌繳⾐熉料", 60269) + serviceProvider.ID.ToString(), true);
			if (sessionData == null)
			{
				ReportLogoutActionStatus(context, serviceProvider.ID.ToString(), Galdezo.Server.Auth.SLO.LogoutActionStatus.Skipped);
			}
			else
			{
				SendLogoutRequest(responseWrapper, provider, serviceProvider, sessionData, issuer);
				session.Commit();
			}
			break;
		}
		case "Return":
		{
			Guid.TryParse(context.Request.QueryString.Get(StringDecryptor.Decrypt("忧刺秨", 57391)), out var result);
			// Loads the request that was stored before the full-logout redirect. It is removed
			// straight away, so the same stored request cannot be answered twice.
			SloRequestData dataObject = session.GetDataObject<SloRequestData>(StringDecryptor.Decrypt("㌫呭婓廩Ⴒ唥䐘唖⿗䑔让儦砂幛⨄㤃", 62998) + provider.ID.ToString(), false);
			if (dataObject == null)
			{
				throw new RestException(HttpStatusCode.BadRequest, StringDecryptor.Decrypt("늀ⵋ挀峷ⴎ厫䌹䪃忯炙", 62379), StringDecryptor.Decrypt("ح⚺搸䩣ู橣䉐᪗㽛ࣱほᥗ", 59645));
			}
			session.RemoveDataObject(StringDecryptor.Decrypt("㌫呭婓廩Ⴒ唥䐘唖⿗䑔让儦砂幛⨄㤃", 62998) + provider.ID.ToString());
			LogManager.Write(LogLevel.Debug, StringDecryptor.Decrypt("㌫呭婓廩ㄤ", 62140));
			ServiceProvider serviceProvider2 = provider.GetServiceProvider(dataObject.ServiceProviderId);
			if (serviceProvider2 == null)
			{
				throw new RestException(HttpStatusCode.InternalServerError, StringDecryptor.Decrypt("稕రᾄ仫弽ίᚺᚍ劂䡝彸ῠ磞", 57898), StringDecryptor.Decrypt("どಽ㝇㨃ࠚᔁᔎ㵎䌂曬厏ཤ", 60540));
			}
			// Uses the same status code string that the LogoutResponse branch below compares
			// against to report Success.
			SendLogoutResponse(responseWrapper, provider, serviceProvider2, dataObject, StringDecryptor.Decrypt("ј㡦点士", 57433), null, issuer);
			session.Commit();
			break;
		}
		default:
		{
			SamlInboundMessage inboundMessage = new SamlInboundMessage(request);
			// Each inbound binding must be enabled on the provider, otherwise the message is
			// rejected with 400.
			if (inboundMessage.BindingKind == SAMLIdentifiers.Binding.HTTPPost && !provider.SloHttpPost)
			{
				throw new RestException(HttpStatusCode.BadRequest, StringDecryptor.Decrypt("⏗䣯庎ⷹ剛䞊辋侎㫪♨䥭梇恛⸀火", 58088), StringDecryptor.Decrypt("图㕚圑㬜䚔通貄㝏ԭ掲㖀⅑磞", 60001));
			}
			if (inboundMessage.BindingKind == SAMLIdentifiers.Binding.HTTPRedirect && !provider.SloHttpRedirect)
			{
				throw new RestException(HttpStatusCode.BadRequest, StringDecryptor.Decrypt("⚑㚁峸ޘ䀏䛻㐹⪪㎰䧉䗞㚚峝岗盛䯎", 61473), StringDecryptor.Decrypt("щᄉậℴ媆倦㨍ⵃ㕔敨悶䂟忚", 60594));
			}
			switch (inboundMessage.MessageKind)
			{
			case SAMLIdentifiers.MessageType.LogoutRequest:
			{
				SloRequestData sloRequestData = new SloRequestData(provider, inboundMessage);
				ServiceProvider serviceProvider = provider.GetServiceProvider(sloRequestData.ServiceProviderId);
				if (serviceProvider == null)
				{
					throw new RestException(HttpStatusCode.InternalServerError, StringDecryptor.Decrypt("稕రᾄ仫弽ίᚺᚍ劂䡝彸ῠ磞", 57898), StringDecryptor.Decrypt("どಽ㝇㨃ࠚᔁᔎ㵎䌂曬厏ཤ", 60540));
				}
				LogManager.Write(LogLevel.Debug, StringDecryptor.Decrypt("稕రᾄ仫弽ῤ則ό̨부妽෢䑔櫦໓ỽ峚ᖻ⸆■׆唿擏卤㵂", 63042), serviceProvider.EntityId);
				// Verification runs before any session data is touched, so a message that fails it
				// changes nothing.
				inboundMessage.Verify(request, provider.SloRequireSigning, serviceProvider.SigningCertificate);
				// A request with no session indexes logs out the whole service provider entry.
				// Otherwise only the listed indexes are removed, and the entry is dropped once it
				// is no longer valid.
				if (sloRequestData.SessionIds.Count == 0)
				{
					session.RemoveDataObject(StringDecryptor.Decrypt("嘤↪嗦䓥⪝坚䕛㕱馹嶽屣牟", 59980) + provider.ID.ToString() + StringDecryptor.Decrypt("ɱ→繓㭃⭓䶜ࢾ冰⹞瘱怌繳⾐熉料", 60269) + serviceProvider.ID.ToString());
				}
				else
				{
					ServiceProviderSession dataObject2 = session.GetDataObject<ServiceProviderSession>(StringDecryptor.Decrypt("嘤↪嗦䓥⪝坚䕛㕱馹嶽屣牟", 59980) + provider.ID.ToString() + StringDecryptor.Decrypt("ɱ→繓㭃⭓䶜ࢾ冰⹞瘱怌繳⾐熉料", 60269) + serviceProvider.ID.ToString(), false);
					if (dataObject2 != null)
					{
						foreach (string sessionId in sloRequestData.SessionIds)
						{
							dataObject2.RemoveSession(sessionId);
						}
						if (!dataObject2.IsValid)
						{
							session.RemoveDataObject(StringDecryptor.Decrypt("嘤↪嗦䓥⪝坚䕛㕱馹嶽屣牟", 59980) + provider.ID.ToString() + StringDecryptor.Decrypt("ɱ→繓㭃⭓䶜ࢾ冰⹞瘱怌繳⾐熉料", 60269) + serviceProvider.ID.ToString());
						}
					}
				}
				// For a workspace token with full logout enabled, the reply is deferred. The
				// request is stored under a key built from the provider ID alone, so only one
				// pending request per provider fits in a session. The redirect carries the new Id,
				// and the "Return" case later finds the stored request and answers it.
				if (environment.Token is AccessTokenWorkspace && serviceProvider.DoFullLogout)
				{
					sloRequestData.Id = Guid.NewGuid();
					session.SetDataObject(StringDecryptor.Decrypt("㌫呭婓廩Ⴒ唥䐘唖⿗䑔让儦砂幛⨄㤃", 62998) + provider.ID.ToString(), sloRequestData);
					session.Commit();
					context.Response.Redirect(string.Format(StringDecryptor.Decrypt("耂ᾦ栒夢㧢粺歅翙禴禨㲕䲕⩋㨥⤓幉眽⺥廷頛槼幅孮ᖮ⨅⼺⑔Њ㞂椉っ⻼˕ㅦ⯌Ҙ䴌⠄蟡⯂脓扵恣咧亀", 58912), Uri.EscapeDataString(provider.RelativeBaseUrl + StringDecryptor.Decrypt("⑈㌶歼莲筭䆼磪咬ኄ柶⎹㡚㏏⌜株恝椈㕝涯碘⑏䶠且蟯ಷ户Ḳˮ㹃炓㱛Ḷۅṗ✊㿛᳠", 63064) + sloRequestData.Id.ToString())));
				}
				else
				{
					SendLogoutResponse(responseWrapper, provider, serviceProvider, sloRequestData, StringDecryptor.Decrypt("ј㡦点士", 57433), null, issuer);
					session.Commit();
				}
				break;
			}
			case SAMLIdentifiers.MessageType.LogoutResponse:
			{
				SloResponseData sloResponseData = new SloResponseData(provider, inboundMessage);
				ServiceProvider serviceProvider = provider.GetServiceProvider(sloResponseData.ServiceProviderId);
				if (serviceProvider == null)
				{
					throw new RestException(HttpStatusCode.InternalServerError, StringDecryptor.Decrypt("稕రᾄ仫弽ίᚺᚍ劂䡝彸ῠ磞", 57898), StringDecryptor.Decrypt("どಽ㝇㨃ࠚᔁᔎ㵎䌂曬厏ཤ", 60540));
				}
				LogManager.Write(LogLevel.Debug, StringDecryptor.Decrypt("嘜᳟䠣俆穔旸π޼᫒♎ૈ攃ᯔ⌽䟮㺕䰐蛐晚岐㑒㷦亄Ⳟ", 61083), serviceProvider.EntityId, sloResponseData.Code);
				inboundMessage.Verify(request, provider.SloRequireSigning, serviceProvider.SigningCertificate);
				// Once the service provider has replied, its session entry is removed whatever the
				// status was. Only a matching status code is reported as Success, and anything
				// else as Error.
				session.RemoveDataObject(StringDecryptor.Decrypt("嘤↪嗦䓥⪝坚䕛㕱馹嶽屣牟", 59980) + provider.ID.ToString() + StringDecryptor.Decrypt("ɱ→繓㭃⭓䶜ࢾ冰⹞瘱怌繳⾐熉料", 60269) + serviceProvider.ID.ToString());
				ReportLogoutActionStatus(context, serviceProvider.ID.ToString(), sloResponseData.Code.Equals(StringDecryptor.Decrypt("ј㡦点士", 57433), StringComparison.OrdinalIgnoreCase) ? Galdezo.Server.Auth.SLO.LogoutActionStatus.Success : Galdezo.Server.Auth.SLO.LogoutActionStatus.Error);
				session.Commit();
				break;
			}
			default:
				// Only LogoutRequest and LogoutResponse are handled here, and any other message
				// kind ends in a 500.
				throw new RestException(HttpStatusCode.InternalServerError, StringDecryptor.Decrypt("堜Ⓢ䳠ྒྷ刯᷒摧儾⹴Ꭴ嵩Ǡ巸☵୷許", 58759), StringDecryptor.Decrypt("橅椵崯ꈠግݮഷ㡜ⳟ書蹥蛁憈", 60424));
			}
			break;
		}
		}
	}

	/// <summary>
	/// Explicit values fix each stage's number, so reordering the members would not change the
	/// values they carry.
	/// </summary>
	internal enum SloStage
	{
		Initial = 0,
		Pending = 1,
		Complete = 2
	}
}
