using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace MelmeNo
{
    /// <summary>
    /// Format templates for the photo service endpoints; placeholders are filled positionally by
    /// string.Format, so argument order in callers must match the braces here.
    /// </summary>
    public class URI
    {
        // GET http://api.instagram.com/v1/tags/{tag-name}/media/recent?access_token=ACCESS-TOKEN
        public const string GET_TAG_TEMPLATE = "https://api.instagram.com/v1/tags/{0}/media/recent?access_token={1}";
        public const string GET_SELF_FEED_TEMPLATE = "https://api.instagram.com/v1/users/self/feed?access_token={0}";
        public const string GET_SELF_LIKED_TEMPLATE = "https://api.instagram.com/v1/users/self/media/liked?access_token={0}";
        public const string FIND_USER_TEMPLATE = "https://api.instagram.com/v1/users/search?q={0}&access_token={1}";

        /// <summary>
        /// The trailing slash before the query is kept as written; callers append "&amp;GUID=..."
        /// so every template here must already contain a query string.
        /// </summary>
        public const string GET_USER_FEED_TEMPLATE = "https://api.instagram.com/v1/users/{0}/media/recent/?access_token={1}";
        public const string GET_USER_FEED_TEMPLATE_BY_CLIENT_ID = "https://api.instagram.com/v1/users/{0}/media/recent/?client_id={1}";

        /// <summary>
        /// Has no query string, so RemoveLike appends "?access_token=" while PostLike sends the
        /// token in the form body.
        /// </summary>
        public const string ADD_REMOVE_LIKE_TEMPLATE = "https://api.instagram.com/v1/media/{0}/likes/";
    }
}
