using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Galdezo.Logger;

namespace Galdezo.WebWindow
{
    /// <summary>
    /// On Linux, Photino's web view is a WebKitGTK view; Photino raises no page-load, navigation or new-window
    /// events and runs no script with a result, so these calls reach the view itself. Used on the loop's thread.
    /// </summary>
    internal static class WebKitGtk
    {
        private const string Gtk = "libgtk-3.so.0";
        private const string WebKit = "libwebkit2gtk-4.1.so.0";
        private const string GObject = "libgobject-2.0.so.0";
        private const string GLib = "libglib-2.0.so.0";
        private const string Jsc = "libjavascriptcoregtk-4.1.so.0";

        private const int LoadFinished = 3;
        private const int NavigationAction = 0;
        private const int NewWindowAction = 1;
        private const uint KeyF5 = 0xffc2;

        private delegate void LoadChangedHandler(IntPtr view, int loadEvent, IntPtr data);
        private delegate int DecidePolicyHandler(IntPtr view, IntPtr decision, int type, IntPtr data);
        private delegate void TerminatedHandler(IntPtr view, int reason, IntPtr data);
        private delegate int KeyPressHandler(IntPtr widget, IntPtr keyEvent, IntPtr view);
        private delegate void AsyncReadyHandler(IntPtr source, IntPtr result, IntPtr data);

        private static readonly LoadChangedHandler loadChanged = OnLoadChanged;
        private static readonly DecidePolicyHandler decidePolicy = OnDecidePolicy;
        private static readonly TerminatedHandler terminated = OnTerminated;
        private static readonly KeyPressHandler keyPressed = OnKeyPressed;
        private static readonly AsyncReadyHandler scriptFinished = OnScriptFinished;
        private static readonly Dictionary<IntPtr, WebWindow> windows = new Dictionary<IntPtr, WebWindow>();
        private static readonly Dictionary<IntPtr, Action<string>> scripts = new Dictionary<IntPtr, Action<string>>();
        private static int lastScript;

        /// <summary>
        /// Finds the web view of the window just created (the one not yet attached) and listens to it.
        /// </summary>
        internal static IntPtr Attach(WebWindow window)
        {
            IntPtr list = gtk_window_list_toplevels();
            try
            {
                for (IntPtr item = list; item != IntPtr.Zero; item = Marshal.ReadIntPtr(item, IntPtr.Size))
                {
                    IntPtr view = FindView(Marshal.ReadIntPtr(item));
                    if (view != IntPtr.Zero && !windows.ContainsKey(view))
                    {
                        windows[view] = window;
                        Connect(view, "load-changed", loadChanged);
                        Connect(view, "decide-policy", decidePolicy);
                        Connect(view, "web-process-terminated", terminated);
                        g_signal_connect_data(view, "key-press-event", Marshal.GetFunctionPointerForDelegate(keyPressed), view, IntPtr.Zero, 0);
                        return view;
                    }
                }
            }
            finally
            {
                g_list_free(list);
            }
            return IntPtr.Zero;
        }

        internal static void Detach(IntPtr view)
        {
            if (view != IntPtr.Zero)
            {
                windows.Remove(view);
            }
        }

        internal static string GetUri(IntPtr view) => Marshal.PtrToStringUTF8(webkit_web_view_get_uri(view));

        internal static void Hide(IntPtr view) => gtk_widget_hide(gtk_widget_get_toplevel(view));

        internal static void Present(IntPtr view) => gtk_window_present(gtk_widget_get_toplevel(view));

        internal static void Reload(IntPtr view) => webkit_web_view_reload(view);

        internal static void Iterate() => g_main_context_iteration(IntPtr.Zero, 1);

        internal static void RunLoop() => gtk_main();

        /// <summary>
        /// Starts the script; done gets its result as text, or null for undefined, null or an error.
        /// </summary>
        internal static void RunScript(IntPtr view, string script, Action<string> done)
        {
            IntPtr id = (IntPtr)(++lastScript);
            scripts[id] = done;
            webkit_web_view_run_javascript(view, script, IntPtr.Zero, Marshal.GetFunctionPointerForDelegate(scriptFinished), id);
        }

        private static IntPtr FindView(IntPtr widget)
        {
            if (g_type_check_instance_is_a(widget, webkit_web_view_get_type()) != 0)
            {
                return widget;
            }
            if (g_type_check_instance_is_a(widget, gtk_container_get_type()) == 0)
            {
                return IntPtr.Zero;
            }
            IntPtr children = gtk_container_get_children(widget);
            try
            {
                for (IntPtr item = children; item != IntPtr.Zero; item = Marshal.ReadIntPtr(item, IntPtr.Size))
                {
                    IntPtr view = FindView(Marshal.ReadIntPtr(item));
                    if (view != IntPtr.Zero)
                    {
                        return view;
                    }
                }
            }
            finally
            {
                g_list_free(children);
            }
            return IntPtr.Zero;
        }

        private static void Connect(IntPtr view, string signal, Delegate handler)
        {
            g_signal_connect_data(view, signal, Marshal.GetFunctionPointerForDelegate(handler), IntPtr.Zero, IntPtr.Zero, 0);
        }

        private static void OnLoadChanged(IntPtr view, int loadEvent, IntPtr data)
        {
            if (loadEvent == LoadFinished && windows.TryGetValue(view, out WebWindow window))
            {
                Guard(window.PageLoaded);
            }
        }

        private static int OnDecidePolicy(IntPtr view, IntPtr decision, int type, IntPtr data)
        {
            if ((type != NavigationAction && type != NewWindowAction) || !windows.TryGetValue(view, out WebWindow window))
            {
                return 0;
            }
            IntPtr request = webkit_navigation_action_get_request(webkit_navigation_policy_decision_get_navigation_action(decision));
            string url = Marshal.PtrToStringUTF8(webkit_uri_request_get_uri(request));
            bool ignore = false;
            Guard(() =>
            {
                if (type == NewWindowAction)
                {
                    window.NewWindowRequested(url);
                    ignore = true;
                }
                else
                {
                    ignore = !window.IsOwnNavigation(url) && window.IsHandledElsewhere(url, true);
                }
            });
            if (!ignore)
            {
                return 0;
            }
            webkit_policy_decision_ignore(decision);
            return 1;
        }

        private static void OnTerminated(IntPtr view, int reason, IntPtr data)
        {
            if (windows.TryGetValue(view, out WebWindow window))
            {
                Guard(window.ContentProcessEnded);
            }
        }

        /// <summary>
        /// F5 in the view asks the window's owner to refresh (GdkEventKey.keyval lies at byte 28 on 64-bit).
        /// </summary>
        private static int OnKeyPressed(IntPtr widget, IntPtr keyEvent, IntPtr view)
        {
            bool handled = false;
            if ((uint)Marshal.ReadInt32(keyEvent, 28) == KeyF5 && windows.TryGetValue(view, out WebWindow window))
            {
                Guard(() => handled = window.RefreshRequested());
            }
            return handled ? 1 : 0;
        }

        private static void OnScriptFinished(IntPtr source, IntPtr asyncResult, IntPtr data)
        {
            string text = null;
            IntPtr result = webkit_web_view_run_javascript_finish(source, asyncResult, out IntPtr error);
            if (result == IntPtr.Zero)
            {
                if (error != IntPtr.Zero)
                {
                    g_error_free(error);
                }
            }
            else
            {
                IntPtr value = webkit_javascript_result_get_js_value(result);
                if (jsc_value_is_undefined(value) == 0 && jsc_value_is_null(value) == 0)
                {
                    IntPtr chars = jsc_value_to_string(value);
                    text = Marshal.PtrToStringUTF8(chars);
                    g_free(chars);
                }
                webkit_javascript_result_unref(result);
            }
            if (scripts.Remove(data, out Action<string> done))
            {
                Guard(() => done(text));
            }
        }

        /// <summary>
        /// Keeps a handler's exception from unwinding into the native caller.
        /// </summary>
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Error, "Web view event handler failed", ex);
            }
        }

        [DllImport(Gtk)] private static extern IntPtr gtk_window_list_toplevels();
        [DllImport(Gtk)] private static extern IntPtr gtk_container_get_children(IntPtr container);
        [DllImport(Gtk)] private static extern IntPtr gtk_container_get_type();
        [DllImport(Gtk)] private static extern IntPtr gtk_widget_get_toplevel(IntPtr widget);
        [DllImport(Gtk)] private static extern void gtk_widget_hide(IntPtr widget);
        [DllImport(Gtk)] private static extern void gtk_window_present(IntPtr window);
        [DllImport(Gtk)] private static extern void gtk_main();
        [DllImport(WebKit)] private static extern IntPtr webkit_web_view_get_type();
        [DllImport(WebKit)] private static extern IntPtr webkit_web_view_get_uri(IntPtr view);
        [DllImport(WebKit)] private static extern void webkit_web_view_reload(IntPtr view);
        [DllImport(WebKit)] private static extern void webkit_web_view_run_javascript(IntPtr view, [MarshalAs(UnmanagedType.LPUTF8Str)] string script, IntPtr cancellable, IntPtr callback, IntPtr data);
        [DllImport(WebKit)] private static extern IntPtr webkit_web_view_run_javascript_finish(IntPtr view, IntPtr result, out IntPtr error);
        [DllImport(WebKit)] private static extern IntPtr webkit_javascript_result_get_js_value(IntPtr result);
        [DllImport(WebKit)] private static extern void webkit_javascript_result_unref(IntPtr result);
        [DllImport(WebKit)] private static extern IntPtr webkit_navigation_policy_decision_get_navigation_action(IntPtr decision);
        [DllImport(WebKit)] private static extern IntPtr webkit_navigation_action_get_request(IntPtr action);
        [DllImport(WebKit)] private static extern IntPtr webkit_uri_request_get_uri(IntPtr request);
        [DllImport(WebKit)] private static extern void webkit_policy_decision_ignore(IntPtr decision);
        [DllImport(Jsc)] private static extern int jsc_value_is_undefined(IntPtr value);
        [DllImport(Jsc)] private static extern int jsc_value_is_null(IntPtr value);
        [DllImport(Jsc)] private static extern IntPtr jsc_value_to_string(IntPtr value);
        [DllImport(GObject)] private static extern int g_type_check_instance_is_a(IntPtr instance, IntPtr type);
        [DllImport(GObject)] private static extern ulong g_signal_connect_data(IntPtr instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string signal, IntPtr handler, IntPtr data, IntPtr destroy, int flags);
        [DllImport(GLib)] private static extern void g_list_free(IntPtr list);
        [DllImport(GLib)] private static extern void g_free(IntPtr memory);
        [DllImport(GLib)] private static extern void g_error_free(IntPtr error);
        [DllImport(GLib)] private static extern int g_main_context_iteration(IntPtr context, int mayBlock);
    }
}
