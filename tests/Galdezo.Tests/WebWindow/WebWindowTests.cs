using System;
using System.Collections.Generic;
using Xunit;
using Window = Galdezo.WebWindow.WebWindow;

namespace Galdezo.Tests.WebWindow
{
    public class WebWindowTests
    {
        // The browser popup (024) filters schemes through the navigation handler: the handler is asked only
        // about URLs the web view doesn't load itself, and its true cancels the navigation.
        // (Windows belong to the thread that made the first one: keep all window tests in this one method.)
        [Fact]
        public void NavigationHandlerDecidesOnlyForSchemesTheViewDoesNotLoad()
        {
            List<string> asked = new List<string>();
            Window window = new Window("test");
            window.SetNavigationRequestHandler(url => { asked.Add(url); return true; });

            window.NavigateToUrl(new Uri("https://example.org/zone"));
            window.NavigateToUrl(new Uri("mailto:someone@example.org"));

            Assert.Equal(new[] { "mailto:someone@example.org" }, asked);
            Assert.Equal("https://example.org/zone", window.GetURL());
            window.Close(true);
            Assert.True(window.IsClosed);
        }
    }
}
