/*
 * Helpers for Windows Phone UI: application bar opacity and theme colours, system tray visibility,
 * running code on the UI dispatcher, joining strings, and filling a TextBlock with a bold header
 * followed by text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Phone.Shell;

namespace GalleTro
{
    public static class UiUtils
    {
        public static TaskScheduler UiTaskScheduler { get; set; }

        public static void SetupAppBarColorSemiTransparent(IApplicationBar appBar)
        {
            appBar.Opacity = 0.5;
        }

        public static void SetupAppBarColorSolid(IApplicationBar appBar)
        {
            appBar.Opacity = 1;
        }

        public static void SetupAppBarOpacity(IApplicationBar appBar, double opacity)
        {
            appBar.Opacity = opacity;
        }

        /// <summary>
        /// Dark theme uses a dark grey bar with near-white text; light theme uses a light grey bar
        /// with near-black text.
        /// </summary>
        public static void SetupAppBarColorAtelier(IApplicationBar appBar, bool isDarkTheme)
        {
            var bkg = isDarkTheme ? Color.FromArgb(255, 35, 41, 45) : Color.FromArgb(255, 220, 214, 210);
            var frg = isDarkTheme ? Color.FromArgb(255, 254, 254, 254) : Color.FromArgb(255, 1, 1, 1);
            appBar.BackgroundColor = bkg;
            appBar.ForegroundColor = frg;
            appBar.Opacity = 0.999;
        }

        public static void ShowSysTray()
        {
            // The tray is made visible but fully transparent.
            SystemTray.Opacity = 0;
            SystemTray.IsVisible = true;
        }

        public static void HideSysTray()
        {
            SystemTray.Opacity = 0;
            SystemTray.IsVisible = false;
        }

        /// <summary>
        /// On the dispatcher thread the action runs synchronously; from any other thread it is
        /// queued with BeginInvoke and may not have run when this returns.
        /// </summary>
        public static void UI(Action a)
        {
            if (Deployment.Current.Dispatcher.CheckAccess())
            {
                a();
            }
            else
            {
                Deployment.Current.Dispatcher.BeginInvoke(a);
            }
        }

        /// <summary>
        /// Null or empty entries are skipped and the separator goes only between kept entries, so
        /// {"a", "", null, "b"} gives "a, b"; the array itself must not be null.
        /// </summary>
        public static string CollectStrings(string[] array, string separator = ", ")
        {
            string results = string.Empty;
            foreach (string s in array)
            {
                if (string.IsNullOrEmpty(s))
                {
                    continue;
                }
                if (results.Length > 0)
                {
                    results = results + separator + s;
                }
                else
                {
                    results += s;
                }
            }
            return results;
        }

        /// <summary>
        /// If header or text is blank the method returns before clearing, leaving existing content
        /// intact; otherwise it replaces all inlines, so header "Tags:" and text "x" show a bold
        /// "Tags: " followed by "x".
        /// </summary>
        public static void InsertTextWithHeader(this TextBlock tb, string header, string text)
        {
            if (string.IsNullOrWhiteSpace(header) || string.IsNullOrWhiteSpace(text)) return;
            var coll = tb.Inlines;
            coll.Clear();
            var run = new Run();
            run.Text = header + " ";
            run.FontWeight = FontWeights.Bold;
            coll.Add(run);
            run = new Run();
            run.Text = text;
            coll.Add(run);
        }
    }
}
