/*
 * Shows a web-page credential prompt and blocks callers until the user submits or cancels it.
 * GetCredential keys requests by credential ID, so concurrent requests for one ID share a single
 * worker thread. That worker builds the dialog through the main window's Invoke, then waits on a
 * reset event that the window's close handler sets, and finally drops its dictionary entry. The
 * page reports back through DialogBridge, whose events fill the shared Credential object, close
 * the window or resize it. Callers read the result from that same Credential instance, which stays
 * unchanged on cancel.
 */
using Galdezo.Agent.Shared;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.WebWindow;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;

internal sealed class CredentialDialog
{

    /// <summary>
    /// Shared by every dialog and keyed by credential ID; it is only read or changed while locked
    /// on itself.
    /// </summary>
    private static readonly Dictionary<Guid, CredentialWorker> _handlerList = [];
    /// <summary>
    /// Starts unsignalled, and only OnWindowClosed sets it, which releases the worker thread
    /// blocked in WaitOne.
    /// </summary>
    private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

    private WebWindow? _window;
    private DialogBridge? _winAuthHandler;
    private readonly Credential _credentials;

    public CredentialDialog(Credential credentials, ProcessContext processWindow)
    {
        _credentials = credentials;
        CreateWindow(processWindow);
    }

    private static void WorkWrapper(object? threadParam)
    {
        CredentialWorker sto = (CredentialWorker)threadParam!;
        CredentialDialog? auth = null;

        // The dialog is built through the main window's Invoke, while the wait below stays on this
        // worker thread; if auth is still null afterwards, no wait happens and the entry is
        // removed at once.
        AgentProgram.MainWindow.Invoke(() => { auth = new CredentialDialog(sto.credential, sto.context!); });
        auth?.WaitOne();

        // Removing the entry after the window closes means a later request for the same ID opens a
        // new dialog rather than joining a finished worker.
        lock (_handlerList)
            _handlerList.Remove(sto.credential.ID);
    }

    private void WaitOne()
    {
        _resetEvent.WaitOne();
    }

    internal sealed class DialogBridge(WebWindow? window = null) : BaseExternalJS(window)
    {
        public event EventHandler<CredentialSubmittedEventArgs>? Submitted;
        public event EventHandler? Cancelled;
        public event EventHandler<SizeRequestedEventArgs>? SizeRequested;

        protected override void ProcessCommand(string command, Dictionary<string, object?> data)
        {
            switch (command)
            {
                case CommandType.SEND_AUTH_CREDENTIALS:
                    {
                        // A missing user name or password key gives an empty string rather than
                        // null.
                        string username = data.TryGetValue(ValueNameType.USERNAME, out object? value)
                            ? value!.ToString()!
                            : string.Empty;

                        string password = data.TryGetValue(ValueNameType.PASSWORD, out value)
                            ? value!.ToString()!
                            : string.Empty;

                        Submitted?.Invoke(this, new CredentialSubmittedEventArgs(username, password));
                        break;
                    }
                case CommandType.CANCEL:
                    Cancelled?.Invoke(this, EventArgs.Empty);
                    break;
                case CommandType.WINDOW_RESIZE:
                    {
                        int width = 0;
                        int height = 0;

                        // Both sizes must be present and parse as integers: "640" and "480" raise
                        // SizeRequested(640, 480), but if either is missing or not a number,
                        // nothing is raised.
                        bool isWidthParsed = data.TryGetValue(ValueNameType.INNER_WIDTH, out object? value)
                                          && int.TryParse(value!.ToString(), out width);

                        bool isHeightParsed = data.TryGetValue(ValueNameType.INNER_HEIGHT, out value)
                                           && int.TryParse(value!.ToString(), out height);

                        if (isWidthParsed && isHeightParsed)
                            SizeRequested?.Invoke(this, new SizeRequestedEventArgs(width, height));

                        break;
                    }
            }
        }

        public sealed class CredentialSubmittedEventArgs(string username, string password) : EventArgs
        {
            public string UserName { get; } = username;
            public string Password { get; } = password;
        }

        internal sealed class SizeRequestedEventArgs(int width, int height) : EventArgs
        {
            public int Width { get; } = width;
            public int Height { get; } = height;
        }

    }

    private sealed class CredentialWorker(Credential credential, ProcessContext? context)
    {
        internal readonly Credential credential = credential;
        /// <summary>
        /// The thread runs WorkWrapper with this worker as its parameter, and a Thread can be
        /// started only once, so Start must be called once per worker.
        /// </summary>
        private readonly Thread _thread = new(new ParameterizedThreadStart(WorkWrapper));
        internal ProcessContext? context = context;

        internal void Start()
        {
            _thread.Start(this);
        }

        internal Credential WaitForResult()
        {
            // Join blocks until WorkWrapper returns after the dialog closes; the returned object
            // is the caller's own instance, filled in place by OnSetCredentials.
            _thread.Join();
            return credential;
        }
    }

    private void CreateWindow(ProcessContext? processContext)
    {
        _window = new WebWindow(
             string.Empty,
             (options) =>
             {
                 // With no process context the parent is null.
                 options.Parent = processContext?.WindowHandle;
             },
             true,
             false);

        _window.Activate(ActivationMode.Dialog);

        _winAuthHandler = new(_window);

        _winAuthHandler.Submitted += OnSetCredentials;
        _winAuthHandler.Cancelled += OnCancel;
        _winAuthHandler.SizeRequested += (sender, e) => ResizeWindow(e.Width, e.Height);

        _window.OnClosed += OnWindowClosed;
        _window.OnLoad += OnWindowLoaded;

        _window.SetDefaultIcon();
        _window.Size = new Size(500, 250);
        _window.SetLocationCenter();
        _window.NavigateToUrl(new Uri(UserHostWebResourceProvider.WinAuthLogin));

        _resetEvent.Reset();
    }

    private void OnWindowLoaded(object? sender, EventArgs e)
    {
        SendAuth();
    }

    private void SendAuth()
    {
        // Tells the loaded page the current user name and whether the user must enter one.
        string data = JsonSerializer.ToString(new Dictionary<string, object>
        {
            [ValueNameType.COMMAND] = CommandType.RECIEVE_AUTH_CREDENTIALS,
            [ValueNameType.AUTH_REQUEST] = true,
            [ValueNameType.ADDITIONAL_DATA] = new Dictionary<string, object>
            {
                [ValueNameType.AUTH_TYPE] = new Dictionary<string, object>
                {
                    [ValueNameType.USERNAME] = _credentials.UserName,
                    [ValueNameType.REQUIRE_USERNAME] = _credentials.RequireUserName,
                }
            }
        });

        _window!.SendMessage(data, true);
    }

    public static Credential GetCredential(Credential credential, ProcessContext? proccessContext = null)
    {
        CredentialWorker? handler;
        lock (_handlerList)
        {
            // Only the first caller for an ID creates and starts a worker; later callers for that
            // ID wait on the same one.
            if (!_handlerList.TryGetValue(credential.ID, out handler))
            {
                handler = new CredentialWorker(credential, proccessContext);
                _handlerList.Add(credential.ID, handler);
                handler.Start();
            }
        }

        // The wait happens outside the lock, so requests for other IDs are not blocked meanwhile.
        return handler.WaitForResult();
    }

    private void OnSetCredentials(object? sender, DialogBridge.CredentialSubmittedEventArgs e)
    {
        // The user name is overwritten only when it is required; the password is always replaced,
        // even with an empty string.
        if (_credentials.RequireUserName)
        {
            _credentials.UserName = e.UserName;
        }

        _credentials.Password = e.Password;

        // Closing raises OnWindowClosed, which sets the event and so lets WaitForResult return.
        _window!.Close(true);
    }

    private void OnCancel(object? sender, EventArgs e)
        => _window!.Close(true);

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        _resetEvent.Set();
        LogManager.Write(LogLevel.Info, "Authorization window closed");
    }

    internal void ResizeWindow(int width, int height)
    {
        void resize() => _window!.InnerSize = new Size(width, height);

        // The resize is run through MainForm's Invoke when that form exists; otherwise the size is
        // set directly on the calling thread.
        if (MainForm.Form != null)
        {
            MainForm.Form.Invoke(resize);
        }
        else
        {
            _window!.InnerSize = new Size(width, height);
        }
    }
}
