// Stand-in for the phone platform's Microsoft.Phone.Shell: the application bar and the system
// tray, holding the values that the code sets.
using System.Windows.Media;

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        double Opacity { get; set; }
        Color BackgroundColor { get; set; }
        Color ForegroundColor { get; set; }
    }

    public class ApplicationBar : IApplicationBar
    {
        public double Opacity { get; set; }
        public Color BackgroundColor { get; set; }
        public Color ForegroundColor { get; set; }
    }

    public static class SystemTray
    {
        public static double Opacity { get; set; }
        public static bool IsVisible { get; set; }
    }
}
