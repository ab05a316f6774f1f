/*
 * Keeps a process-wide registry of open camera windows keyed by id, plus single slots for the
 * settings and monitoring windows. It also keeps the tray menu check marks in step with which ids
 * are open. Ids are normalised before use, so registry and menu lookups share one key. A locked
 * flag lets CloseAll and FocusAll walk the registry while Add/Remove calls made by the windows
 * themselves leave the dictionary untouched.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;

using HipEye2;

namespace HipEye2
{
    public static class ActiveWindows
    {
        // dictionary with all active windows
        private static Dictionary<string, Window> windows = new Dictionary<string, Window>();
        /// <summary>
        /// CheckItem looks items up by the already-normalised window id, so they must be registered
        /// under that form.
        /// </summary>
        private static Dictionary<string, ToolStripMenuItem> menuItems = new Dictionary<string, ToolStripMenuItem>();

        private static Window settingsWindow;
        private static Window monitoringWindow;

        // State of CloseAll()
        private static bool locked = false;

        /*
         * HipEye2 windows
         * */

        public static bool SetFocus(string windowId)
        {
            // Every colon-plus-digits run anywhere in the id is removed, e.g. "cam1:8080" becomes
            // "cam1".
            windowId = Regex.Replace(windowId, @":\d+", "");

            Window wnd;
            windows.TryGetValue(windowId, out wnd);

            if(wnd == null)
                return false;

            wnd.Focus();

            return true;
        }

        public static Window GetWindow(string windowId)
        {
            windowId = Regex.Replace(windowId, @":\d+", "");

            Window wnd;
            windows.TryGetValue(windowId, out wnd);

            return wnd;
        }

        public static void AddWindow(Window wnd, string windowId)
        {
            windowId = Regex.Replace(windowId, @":\d+", "");

            // While locked the window is not stored, but its tray item is still checked.
            if(!locked)
            {
                windows[windowId] = wnd;
            }
            CheckItem(windowId, true);
        }

        public static void RemoveWindow(string windowId)
        {
            windowId = Regex.Replace(windowId, @":\d+", "");

            // CameraWindow_OnClose calls this while CloseAll is closing windows; skipping the
            // removal keeps the dictionary unchanged during that enumeration, and the tray item is
            // still unchecked.
            if(!locked)
            {
                windows.Remove(windowId);
            }
            CheckItem(windowId, false);
        }

        public static void CloseWindow(string windowId)
        {
            windowId = Regex.Replace(windowId, @":\d+", "");

            Window window;
            windows.TryGetValue(windowId, out window);

            if(window == null)
                return;

            // Every registered window is treated as a CameraWindow. One opened for a call is
            // closed; any other stays open and only loses its frame labels.
            CameraWindow cw = (CameraWindow)window;
            if(cw.OpenedByCall)
            {
                cw.Close();
            }
            else
            {
                cw.RemoveFrame();
            }
        }

        public static void CloseAll()
        {
            // Set first so close handlers that call RemoveWindow don't change the collection under
            // the foreach; the skipped removals are covered by the Clear below.
            locked = true;

            foreach(Window wnd in windows.Values)
            {
                wnd.Close();
            }

            locked = false;

            windows.Clear();
        }

        public static void FocusAll()
        {
            locked = true;

            foreach(Window wnd in windows.Values)
            {
                wnd.Focus();
            }

            locked = false;
        }

        public static int Count => windows.Count;

        /*
         * Settings window
         * */

        public static bool FocusSettingsWindow()
        {
            if(settingsWindow == null)
                return false;

            settingsWindow.Focus();

            return true;
        }

        public static void RegisterSettingsWindow(Window wnd)
        {
            settingsWindow = wnd;
        }

        public static void UnregisterSettingsWindow()
        {
            settingsWindow = null;
        }

        /*
         * Monitoring window
         * */

        public static bool IsMonitoringWindowOpen()
        {
            return monitoringWindow != null;
        }

        public static bool FocusMonitoringWindow()
        {
            if(monitoringWindow == null)
                return false;

            monitoringWindow.Focus();

            return true;
        }

        public static void RegisterMonitoringWindow(Window wnd)
        {
            monitoringWindow = wnd;
        }

        public static void UnregisterMonitoringWindow()
        {
            monitoringWindow = null;
        }

        public static void RestartMonitoringWindow()
        {
            if(monitoringWindow != null)
            {
                // The position is captured before closing. The null check after
                // ShowMonitoringWindow applies it to whatever window is registered then, and skips
                // it if none is.
                double top = monitoringWindow.Top;
                double left = monitoringWindow.Left;

                MainWindow mw = MainWindow.Instance;
                monitoringWindow.Close();
                mw.ShowMonitoringWindow();

                if(monitoringWindow != null)
                {
                    monitoringWindow.Top = top;
                    monitoringWindow.Left = left;
                }
            }
        }

        /*
         * Notification Area menu item
         * */
        public static void CheckItem(string id, bool check)
        {
            ToolStripMenuItem item;
            menuItems.TryGetValue(id, out item);

            if(item != null)
            {
                item.Checked = check;
            }
        }

        public static bool RegisterMenuItem(string id, ToolStripMenuItem item)
        {
            ToolStripMenuItem oldItem;
            menuItems.TryGetValue(id, out oldItem);
            // The first registration for an id wins; a duplicate returns false and leaves the
            // existing item in place.
            if(oldItem != null)
                return false;

            menuItems.Add(id, item);
            return true;
        }

        public static void UnregisterAllMenuItems()
        {
            menuItems.Clear();
        }
    }
}
