/*
 * Groups low, thumbnail and standard resolution renditions of an image.
 */
namespace GalleTro.ApiModels
{
    public class Images
    {
        public ImageData low_resolution;
        public ImageData thumbnail;
        public ImageData standard_resolution;
    }
}
