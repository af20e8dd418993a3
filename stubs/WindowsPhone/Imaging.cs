// Stand-in for the phone platform's BitmapImage, a decoded picture; the code only keeps
// references to it.
namespace System.Windows.Media.Imaging
{
    public class BitmapImage
    {
    }
}
