// Stand-in: the notification-area icon and its menu. The native web view package (Photino) has no such
// icon, so none is shown and no menu action is ever chosen; the actions keep the enabled state the program
// sets. Compiled into Galdezo.WebWindow.
using System;
using System.Collections.Generic;
using Galdezo.Logger;

namespace Galdezo.WebWindow
{
    public partial class WebWindow
    {
        private static readonly Dictionary<MenuAction, bool> actionStates = new Dictionary<MenuAction, bool>();

        public static event EventHandler<MenuAction> OnMenuAction;

        public static void SetActionState(MenuAction action, bool enabled)
        {
            lock (actionStates)
            {
                actionStates[action] = enabled;
            }
        }

        /// <param name="timeout">Minutes of user-host activity the icon stands for.</param>
        public void AddNotificationIcon(int timeout)
        {
            LogManager.Write(LogLevel.Info, "No notification-area icon here (timeout {0} min).", timeout);
        }
    }
}
