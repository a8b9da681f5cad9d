using System;
using System.Collections.Generic;
using System.Drawing;

/// <summary>
/// UserHost external javascript interface.
/// </summary>
internal sealed class ScriptBridge : Galdezo.WebWindow.BaseExternalJS
{
    #region events

    /// <summary>
    /// Event raised when an action is requested.
    /// The value is not decoded and is passed as is.
    /// </summary>
    public event EventHandler<ValueEventArgs>? ValueReceived;

    public event EventHandler? CloseRequested;

    public event EventHandler? RefreshRequested;

    /// <summary>
    /// Event raised when the user wants to adjust the size of the internal content.
    /// </summary>
    public event EventHandler<SizeChangedEventArgs>? SizeChanged;

    #endregion

    #region constructor

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="window">The <see cref="Galdezo.WebWindow.WebWindow"/> object the external JS handling is attached to.</param>
    public ScriptBridge(Galdezo.WebWindow.WebWindow window) : base(window)
    {
    }

    #endregion

    #region overrides

    protected override void ProcessCommand(string command, Dictionary<string, object> data)
    {
        switch (command)
        {
            case "action":
                string action = data.TryGetValue("action", out dynamic? actionvalue)
                                    ? actionvalue.ToString().ToLowerInvariant()
                                    : string.Empty;
                ValueReceived?.Invoke(this, new ValueEventArgs(action));
                break;

            case "show_dock":
                CloseRequested?.Invoke(this, null);
                break;

            case "refresh":
                RefreshRequested?.Invoke(this, null);
                break;

            case "resize":
                int width = 0;
                int height = 0;

                bool haswidth = data.TryGetValue("width", out dynamic? widthvalue) &&
                                int.TryParse(widthvalue.ToString(), out width);

                bool hasheight = data.TryGetValue("height", out dynamic? heightvalue) &&
                                 int.TryParse(heightvalue.ToString(), out height);

                if (haswidth && hasheight)
                {
                    SizeChanged?.Invoke(this, new SizeChangedEventArgs(new Size(width, height)));
                }
                break;
        }
    }

    #endregion

    public sealed class ValueEventArgs : EventArgs
    {
        private readonly string action;
        public string Value
        {
            get
            {
                return action;
            }
        }

        public ValueEventArgs(string action)
        {
            this.action = action;
        }
    }

    public sealed class SizeChangedEventArgs : EventArgs
    {
        private readonly Size size;
        public Size Size
        {
            get
            {
                return size;
            }
        }

        public SizeChangedEventArgs(Size size)
        {
            this.size = size;
        }
    }
}
