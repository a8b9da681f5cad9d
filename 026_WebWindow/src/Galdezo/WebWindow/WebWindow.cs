using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using Galdezo.Logger;
using Photino.NET;

namespace Galdezo.WebWindow
{
    /// <summary>
    /// A window holding a native web view (Photino: WebView2 on Windows, WKWebView on macOS, WebKitGTK on
    /// Linux). All windows share one message loop: WaitForExit of a window runs it when none runs, until that
    /// window closes; Invoke runs work on the loop's thread. While a loop runs, a window's native view is
    /// created when the window is first activated or navigated.
    /// </summary>
    public partial class WebWindow
    {
        private static readonly bool nativeAvailable = NativeLibrary.TryLoad("Photino.Native", typeof(PhotinoWindow).Assembly, null, out _);
        private static readonly ManualResetEventSlim loopStarted = new ManualResetEventSlim(false);
        private static int uiThreadId;
        private static bool loopEnded;
        private static WebWindow loopOwner;
        private static bool warned;

        private readonly bool autoClose;
        private readonly bool autoReload;
        private readonly WebWindowOptions options = new WebWindowOptions();
        private readonly ManualResetEventSlim closedEvent = new ManualResetEventSlim(false);
        private readonly List<string> pendingMessages = new List<string>();
        private PhotinoWindow photino;
        private ActivationMode activationMode = ActivationMode.Normal;
        private Func<string, bool> navigationHandler;
        private string currentUrl;
        private string requestedUrl;
        private string loadScreenContent;
        private Uri pendingUrl;
        private Size size;
        private Point location;
        private bool created;
        private bool loaded;
        private bool closing;
        private volatile bool closed;
        internal IntPtr NativeView;

        public static bool DevToolsEnabled { get; set; }

        public event EventHandler OnLoad;
        public event EventHandler OnClosed;
        public event EventHandler OnRefreshRequested;
        public event EventHandler<string> OnWebMessageReceived;
        public event EventHandler<string> OnOpenURLRequested;
        public event EventHandler<string> OnOpenFileRequested;

        /// <param name="autoClose">Whether the user may close the window; when false only Close does.</param>
        /// <param name="autoReload">Whether the page is loaded again when the web view's content process ends.</param>
        /// <param name="embedded">Whether the window belongs to the window that runs the message loop.</param>
        public WebWindow(string title, Action<WebWindowOptions> onWindowCreating = null, bool autoClose = true, bool autoReload = false, bool embedded = false)
        {
            this.autoClose = autoClose;
            this.autoReload = autoReload;
            onWindowCreating?.Invoke(options);
            if (uiThreadId == 0)
            {
                uiThreadId = Environment.CurrentManagedThreadId;
            }
            if (nativeAvailable)
            {
                Invoke(() => photino = CreateNative(title, embedded ? loopOwner?.photino : null));
            }
            else if (!warned)
            {
                warned = true;
                LogManager.Write(LogLevel.Warning, "Photino.Native can't be loaded here: web windows run without a native view.");
            }
            this.Register();
        }

        public bool IsClosed => closed;

        public IntPtr Hwnd => photino != null && created && OperatingSystem.IsWindows() ? photino.WindowHandle : IntPtr.Zero;

        public Size Size
        {
            get => Get(() => photino.Size, size);
            set => Invoke(() => { size = value; if (Usable) { if (!created) photino.UseOsDefaultSize = false; photino.Size = value; } });
        }

        public Size InnerSize
        {
            get => Size;
            set => Size = value;
        }

        public Point Location
        {
            get => Get(() => photino.Location, location);
            set => Invoke(() => { location = value; if (Usable) { if (!created) photino.UseOsDefaultLocation = false; photino.Location = value; } });
        }

        public IReadOnlyList<Monitor> Monitors
        {
            get
            {
                List<Monitor> monitors = new List<Monitor>();
                Invoke(() =>
                {
                    PhotinoWindow window = Live ? photino : loopOwner != null && loopOwner.Live ? loopOwner.photino : null;
                    if (window != null)
                    {
                        foreach (Photino.NET.Monitor monitor in window.Monitors)
                        {
                            monitors.Add(new Monitor(monitor.MonitorArea, monitor.WorkArea));
                        }
                    }
                });
                return monitors;
            }
        }

        public static void SetAppUsageMode(UsageMode mode)
        {
            if (OperatingSystem.IsMacOS())
            {
                // NSApplicationActivationPolicy: Regular (0) shows a Dock icon, Accessory (1) does not.
                IntPtr application = ObjC.objc_msgSend(ObjC.objc_getClass("NSApplication"), ObjC.sel_registerName("sharedApplication"));
                ObjC.objc_msgSend(application, ObjC.sel_registerName("setActivationPolicy:"), (long)mode);
            }
        }

        /// <summary>
        /// Runs the action on the message loop's thread and waits for it; before the loop runs, on the thread
        /// that created the first window it runs at once, on other threads it waits for the loop.
        /// </summary>
        public void Invoke(Action action)
        {
            if (Environment.CurrentManagedThreadId == uiThreadId || loopEnded)
            {
                action();
                return;
            }
            loopStarted.Wait();
            if (loopEnded)
            {
                action();
                return;
            }
            Exception error = null;
            Action work = () =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
            };
            if (loopOwner.photino != null)
            {
                loopOwner.photino.Invoke(work);
            }
            else
            {
                HeadlessInvoke(work);
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public void Activate(ActivationMode mode = ActivationMode.Normal)
        {
            Invoke(() =>
            {
                activationMode = mode;
                if (!CreateNow())
                {
                    ApplyActivation();
                }
            });
        }

        public void SetLocationCenter()
        {
            Invoke(() =>
            {
                if (!Usable)
                {
                    return;
                }
                if (created)
                {
                    photino.Center();
                }
                else
                {
                    photino.UseOsDefaultLocation = false;
                    photino.Centered = true;
                }
            });
        }

        public void SetIconFile(string path)
        {
            if (File.Exists(path))
            {
                Invoke(() => { if (Usable) photino.IconFile = path; });
            }
        }

        /// <summary>
        /// HTML shown while the next page that NavigateToUrl asks for loads.
        /// </summary>
        public void SetLoadScreenContent(string content)
        {
            loadScreenContent = content;
        }

        /// <summary>
        /// The handler is asked about each navigation to a scheme the web view doesn't load itself; it returns
        /// true to cancel the navigation.
        /// </summary>
        public void SetNavigationRequestHandler(Func<string, bool> handler)
        {
            navigationHandler = handler;
        }

        public void NavigateToUrl(Uri url)
        {
            if (url == null || closed || IsHandledElsewhere(url.AbsoluteUri, false))
            {
                return;
            }
            Invoke(() =>
            {
                currentUrl = url.AbsoluteUri;
                loaded = false;
                if (!Usable)
                {
                    return;
                }
                if (created && loadScreenContent != null && NativeView != IntPtr.Zero)
                {
                    pendingUrl = url;
                    photino.LoadRawString(loadScreenContent);
                }
                else
                {
                    requestedUrl = url.AbsoluteUri;
                    photino.Load(url);
                }
                CreateNow();
            });
        }

        public string GetURL()
        {
            string url = null;
            Invoke(() => url = NativeView != IntPtr.Zero ? WebKitGtk.GetUri(NativeView) ?? currentUrl : currentUrl);
            return url;
        }

        /// <summary>
        /// Runs the script in the page and returns its result as text (null for none or an error). The web
        /// views of Windows and macOS are not reached through Photino, so there it returns null.
        /// </summary>
        public string EvaluateScript(WebWindow invoker, string script)
        {
            string result = null;
            using ManualResetEventSlim done = new ManualResetEventSlim(false);
            (invoker ?? this).Invoke(() =>
            {
                if (NativeView == IntPtr.Zero)
                {
                    done.Set();
                    return;
                }
                WebKitGtk.RunScript(NativeView, script, value => { result = value; done.Set(); });
            });
            if (Environment.CurrentManagedThreadId == uiThreadId)
            {
                while (!done.IsSet)
                {
                    WebKitGtk.Iterate();
                }
            }
            done.Wait();
            return result;
        }

        /// <param name="wait">When true, a message sent before the page has loaded waits for the load.</param>
        public void SendMessage(string message, bool wait)
        {
            Invoke(() =>
            {
                if (!loaded && wait)
                {
                    pendingMessages.Add(message);
                }
                else if (Live)
                {
                    photino.SendWebMessage(message);
                }
            });
        }

        /// <param name="wait">When true, returns once the window is closed.</param>
        public void Close(bool wait = false)
        {
            if (closed)
            {
                return;
            }
            Action close = () =>
            {
                if (closed)
                {
                    return;
                }
                closing = true;
                MarkClosed();
                if (Live)
                {
                    photino.Close();
                }
                else if (loopOwner == this && photino == null)
                {
                    HeadlessWake();
                }
            };
            if (wait || loopEnded || Environment.CurrentManagedThreadId == uiThreadId)
            {
                Invoke(close);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(_ => Invoke(close));
            }
        }

        /// <summary>
        /// Runs the message loop when this is the first window and it doesn't run yet (until this window
        /// closes); otherwise waits until this window is closed.
        /// </summary>
        public void WaitForExit()
        {
            if (loopOwner != null || closed)
            {
                closedEvent.Wait();
                return;
            }
            loopOwner = this;
            loopEnded = false;
            loopStarted.Reset();
            uiThreadId = Environment.CurrentManagedThreadId;
            try
            {
                if (photino != null)
                {
                    created = true;
                    StartNative();
                    // Photino's GTK loop also ends when a window without a parent closes, and runs only once
                    // in a process: on Linux the loop goes on until this window is closed.
                    while (OperatingSystem.IsLinux() && !closed)
                    {
                        WebKitGtk.RunLoop();
                    }
                }
                else
                {
                    loopStarted.Set();
                    HeadlessRun(() => closed);
                }
            }
            finally
            {
                loopEnded = true;
                loopOwner = null;
                MarkClosed();
            }
        }

        private PhotinoWindow CreateNative(string title, PhotinoWindow parent)
        {
            PhotinoWindow window = new PhotinoWindow(parent)
            {
                LogVerbosity = 0,
                Title = title ?? string.Empty,
                DevToolsEnabled = DevToolsEnabled,
            };
            window.WindowCreated += (sender, e) => OnNativeCreated();
            window.WindowClosing += (sender, e) => OnNativeClosing();
            window.WebMessageReceived += (sender, message) => OnWebMessageReceived?.Invoke(this, message);
            foreach (KeyValuePair<string, ResolveWebResourceDelegate> handler in options.SchemeHandlers)
            {
                ResolveWebResourceDelegate resolve = handler.Value;
                window.RegisterCustomSchemeHandler(handler.Key, (object sender, string scheme, string url, out string contentType) => resolve(url, out contentType));
            }
            return window;
        }

        /// <summary>
        /// On the loop's thread: creates the native window if the loop runs and it doesn't exist yet.
        /// </summary>
        private bool CreateNow()
        {
            if (created || closed || loopOwner == null || loopEnded || photino == null)
            {
                return false;
            }
            created = true;
            StartNative();
            return true;
        }

        /// <summary>
        /// Creates the native window (and runs the loop when it doesn't run yet); a window that has nowhere
        /// to go yet starts on an empty page.
        /// </summary>
        private void StartNative()
        {
            if (string.IsNullOrEmpty(photino.StartUrl) && string.IsNullOrEmpty(photino.StartString))
            {
                photino.StartString = "<html></html>";
            }
            photino.WaitForClose();
        }

        private void OnNativeCreated()
        {
            if (OperatingSystem.IsLinux())
            {
                NativeView = WebKitGtk.Attach(this);
            }
            ApplyActivation();
            if (loopOwner == this)
            {
                loopStarted.Set();
            }
            if (NativeView == IntPtr.Zero)
            {
                // Without a load signal from the web view, the page counts as loaded once the window is there.
                PageLoaded();
            }
        }

        private bool OnNativeClosing()
        {
            if (!closing && !autoClose)
            {
                return true;
            }
            MarkClosed();
            return false;
        }

        private void ApplyActivation()
        {
            if (!Live)
            {
                return;
            }
            switch (activationMode)
            {
                case ActivationMode.Hidden:
                    if (NativeView != IntPtr.Zero) WebKitGtk.Hide(NativeView);
                    else photino.Minimized = true;
                    return;
                case ActivationMode.Minimized:
                    photino.Minimized = true;
                    return;
                case ActivationMode.Maximized:
                    photino.Maximized = true;
                    break;
                case ActivationMode.Dialog:
                    photino.Topmost = true;
                    break;
            }
            if (NativeView != IntPtr.Zero) WebKitGtk.Present(NativeView);
            else photino.Minimized = false;
        }

        internal void PageLoaded()
        {
            if (pendingUrl != null)
            {
                Uri url = pendingUrl;
                pendingUrl = null;
                requestedUrl = url.AbsoluteUri;
                photino.Load(url);
                return;
            }
            loaded = true;
            foreach (string message in pendingMessages)
            {
                photino.SendWebMessage(message);
            }
            pendingMessages.Clear();
            OnLoad?.Invoke(this, EventArgs.Empty);
        }

        internal void ContentProcessEnded()
        {
            if (autoReload && NativeView != IntPtr.Zero)
            {
                WebKitGtk.Reload(NativeView);
            }
        }

        internal void NewWindowRequested(string url)
        {
            OnOpenURLRequested?.Invoke(this, url);
        }

        /// <summary>
        /// Whether the view navigates to the URL NavigateToUrl asked for (once).
        /// </summary>
        internal bool IsOwnNavigation(string url)
        {
            if (url != requestedUrl)
            {
                return false;
            }
            requestedUrl = null;
            return true;
        }

        internal bool RefreshRequested()
        {
            OnRefreshRequested?.Invoke(this, EventArgs.Empty);
            return OnRefreshRequested != null;
        }

        /// <summary>
        /// Whether a navigation goes elsewhere instead of into the view: a file the user dropped on the view
        /// (userAction) to OnOpenFileRequested, a URL whose scheme the view doesn't load to the navigation handler.
        /// </summary>
        internal bool IsHandledElsewhere(string url, bool userAction)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return false;
            }
            if (userAction && uri.IsFile && OnOpenFileRequested != null)
            {
                OnOpenFileRequested(this, uri.LocalPath);
                return true;
            }
            if (navigationHandler == null)
            {
                return false;
            }
            switch (uri.Scheme)
            {
                case "http":
                case "https":
                case "about":
                case "data":
                case "blob":
                    return false;
            }
            return !options.SchemeHandlers.ContainsKey(uri.Scheme) && navigationHandler(url);
        }

        /// <summary>
        /// Whether the native window exists and the loop that serves it still runs.
        /// </summary>
        private bool Live => photino != null && created && !loopEnded;

        /// <summary>
        /// Whether the Photino window may be used: its settings before it is created, or the live window.
        /// </summary>
        private bool Usable => photino != null && (!created || !loopEnded);

        private T Get<T>(Func<T> read, T fallback)
        {
            T value = fallback;
            Invoke(() => { if (Usable) value = read(); });
            return value;
        }

        private void MarkClosed()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            try
            {
                OnClosed?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                WebKitGtk.Detach(NativeView);
                closedEvent.Set();
            }
        }

        private static class ObjC
        {
            private const string Library = "/usr/lib/libobjc.A.dylib";

            [DllImport(Library)]
            internal static extern IntPtr objc_getClass(string name);

            [DllImport(Library)]
            internal static extern IntPtr sel_registerName(string name);

            [DllImport(Library)]
            internal static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

            [DllImport(Library)]
            internal static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, long argument);
        }
    }
}
