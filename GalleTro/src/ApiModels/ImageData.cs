/*
 * Location and pixel dimensions of one image rendition.
 */
namespace GalleTro.ApiModels
{
    public class ImageData
    {
        public string url;
        public int width;
        public int height;
    }
}
