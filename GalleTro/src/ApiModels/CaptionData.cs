/*
 * Plain data holder for a caption's text, author, id and creation time.
 */
namespace GalleTro.ApiModels
{
    public class CaptionData
    {
        public string created_time;
        public string text;
        public UserData from;
        public string id;
    }
}
