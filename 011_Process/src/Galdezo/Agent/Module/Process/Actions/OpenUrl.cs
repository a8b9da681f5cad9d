/*
 * Opens a URL for an agent action, either by handing it to the hosting web view as a web action or
 * by launching a browser on the device. The single Device-context handler tries the web action
 * route first. It falls back to launching the browser whenever that route's conditions are not
 * met.
 */
using Galdezo.Agent.Shared;
using Galdezo.Logger;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.Module.Process.Actions
{
    public sealed class OpenUrl : ActionHandler<OpenUrl.Data>
    {
        public sealed class Data : ContextData
        {
            public string Url { get; private set; }
            public BrowserType Browser { get; private set; }
            public BrowserDisplayType Display { get; private set; }
            public bool NeedAuthSession { get; private set; }
            public bool ForcePrivate { get; private set; }
            public int CloseAfter { get; private set; }
            /// <summary>
            /// Defaults to true, so unless the data turns it off, no scheme list is passed to the
            /// browser launch.
            /// </summary>
            public bool TrustAllUrlSchemes { get; private set; } = true;

            /// <summary>
            /// A comma separated list of trusted URL schemes e.g. "tel,mailto". Ignored when TrustAllUrlSchemes = true.
            /// </summary>
            public string AdditionalTrustedUrlSchemes { get; private set; }
        }

        public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context)
        {
            yield return new ActionContextHandler(ActionContext.Device, delegate (ActionExecuteContext context)
            {
                //If the WebActions (WebView WebAction extension) is supported, execute the action there.
                if ((context.WebActions?.IsSupported("OpenUrl") ?? false) && context.Data.ForcePrivate == false)
                {
                    //Only perform OpenURL, fallback otherwise
                    if (context.Data.Display == BrowserDisplayType.Normal) //Only perform when displayed normal.
                        if ((context.Data.Browser == BrowserType.Default) || //BrowserType default - Open in the current browser.
                            (context.Data.Browser == Browsers.GetCurrentBrowser(context.Environment)))
                        {
                            context.WebActions.Add(new WebAction
                            {
                                {"Action", "OpenUrl"},
                                {"Url", context.Variables.Parse(context.Environment, context.Data.Url)}
                            });

                            // Returning here skips the auth session link and the browser launch,
                            // so NeedAuthSession has no effect on this route.
                            return;
                        }
                }

                var url = context.Variables.Parse(context.Environment, context.Data.Url);

                if (context.Data.NeedAuthSession)
                {
                    try
                    {
                        url = Shared.Agent.Instance.GetWebLink(context.Environment, url);
                    }
                    catch (Exception ex)
                    {
                        // If building the authenticated link fails, the error is logged and the
                        // plain parsed URL is opened instead.
                        LogManager.Write(LogLevel.Error, "OpenUrl::Caught exception on open url: ", ex);
                    }
                }


                // The scheme argument is null when all schemes are trusted. Otherwise it is the
                // configured list, such as "tel,mailto", or an empty string when none is
                // configured.
                Browsers.OpenURL(context.Environment, url, context.Data.Browser, context.Data.Display, context.Data.ForcePrivate, context.Data.CloseAfter, context.Data.TrustAllUrlSchemes ? null : (context.Data.AdditionalTrustedUrlSchemes ?? string.Empty));
            });
        }
    }
}
