/*
 * One feed entry: image sizes, caption, likes, link and id.
 */
namespace GalleTro.ApiModels
{
    public class FeedItem
    {
        public Images images;
        public CaptionData caption;
        public LikesData likes;
        public string link;
        public string id;
    }
}
