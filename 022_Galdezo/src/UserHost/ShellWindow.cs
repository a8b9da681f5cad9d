using Galdezo.Agent.Shared;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.WebWindow;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Action = System.Action;

namespace UserHost
{
    internal sealed class ShellWindow
    {
        private WebWindow window; private ScriptBridge bridge; private bool result; private string zoneData;
        internal ShellWindow(string title)
        {
            window = new WebWindow(title, null, true, false);
            window.Activate((ActivationMode)2);
            bridge = new ScriptBridge(window);
            bridge.ValueReceived += new EventHandler<ScriptBridge.ValueEventArgs>(OnValueReceived);
            bridge.CloseRequested += new EventHandler(OnCloseRequested);
            bridge.SizeChanged += new EventHandler<ScriptBridge.SizeChangedEventArgs>(OnSizeChanged);
            window.OnLoad += new EventHandler(OnLoad);
            window.OnClosed += new EventHandler(OnClosed);
            window.SetDefaultIcon();
            window.Size = new Size(500, 175);
            window.SetLocationCenter();
            zoneData = Agent.Instance.ProcessEncodedZoneData();
            window.NavigateToUrl(new Uri(System.IO.Path.Combine(Galdezo.Agent.Config.Configuration.ResourcesPath, "zone.html")));
        }
        public static bool OpenWindow(string title)
        {
            var state = new WindowLaunchState()
            {
                Title = title
            };
            bool succeeded;
            if (MainForm.Form != null)
            {
                MainForm.Form.Invoke(new Action(state.CreateWindow));
                succeeded = state.Window.WaitForClose(false);
            }
            else
            {
                state.Window = new ShellWindow(state.Title);
                succeeded = state.Window.WaitForClose(true);
            }
            return succeeded;
        }
        private bool WaitForClose(bool blocking = true)
        {
            if (blocking)
            {
                window.WaitForExit();
                return result;
            }
            while (!window.IsClosed && !MainForm.Form.IsClosed) Thread.Sleep(100);
            return result;
        }
        private void ApplyValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                result = false;
            else
            {
                result = Agent.Instance.TryInitializeEmptyZone(value);
                if (result) LogManager.Write(LogLevel.Warning, "" + value);
                else LogManager.Write(LogLevel.Warning, "");
            }
            CloseWindow();
        }
        private void Cancel()
        {
            result = false;
            CloseWindow();
        }
        private void Resize(Size size)
        {
            var state = new ResizeState()
            {
                Owner = this,
                Size = size
            };
            if (MainForm.Form != null)
            {
                MainForm.Form.Invoke(new Action(state.ApplySize));
                return;
            }
            window.InnerSize = state.Size;
        }
        private void SendZoneData()
        {
            string message = JsonSerializer.ToString<Dictionary<string, object>>(new Dictionary<string, object>
            {
                ["imessage_type"] = "",
                ["tresult_success"] = true,
                ["raw_message"] = new Dictionary<string, object>
                {
                    ["tzone_data"] = zoneData
                }
            }, null);
            window.SendMessage(message, true);
        }
        private void CloseWindow()
        {
            if (!window.IsClosed)
            {
                window.Close(true);
                LogManager.Write(LogLevel.Warning, "");
            }
        }
        private void OnValueReceived(object sender, ScriptBridge.ValueEventArgs e) => ApplyValue(e.Value);
        private void OnCloseRequested(object sender, EventArgs e) => Cancel();
        private void OnSizeChanged(object sender, ScriptBridge.SizeChangedEventArgs e) => Resize(e.Size);
        private void OnLoad(object sender, EventArgs e) => SendZoneData();
        private void OnClosed(object sender, EventArgs e) => CloseWindow();
        private sealed class WindowLaunchState
        {
            public ShellWindow Window; public string Title;
            public WindowLaunchState() { }
            internal void CreateWindow()
            {
                Window = new ShellWindow(Title);
            }
        }
        private sealed class ResizeState
        {
            public ShellWindow Owner; public Size Size;
            public ResizeState() { }
            internal void ApplySize()
            {
                Owner.window.InnerSize = Size;
            }
        }
    }
}
