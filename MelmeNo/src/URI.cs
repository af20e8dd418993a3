/*
 * Supplies endpoint templates for string.Format, built from Root. Each getter concatenates on
 * every read, so changing Root at runtime changes every template returned afterwards.
 */
namespace MelmeNo
{
    public class URI
    {
        /// <summary>
        /// The service's scheme and host, from which every template below is built.
        /// </summary>
        public static string Root = "https://api.instagram.com";

        // GET http://api.instagram.com/v1/tags/{tag-name}/media/recent?access_token=ACCESS-TOKEN
        public static string GET_TAG_TEMPLATE { get { return Root + "/v1/tags/{0}/media/recent?access_token={1}"; } }
        public static string GET_SELF_FEED_TEMPLATE { get { return Root + "/v1/users/self/feed?access_token={0}"; } }
        public static string GET_SELF_LIKED_TEMPLATE { get { return Root + "/v1/users/self/media/liked?access_token={0}"; } }
        public static string FIND_USER_TEMPLATE { get { return Root + "/v1/users/search?q={0}&access_token={1}"; } }

        public static string GET_USER_FEED_TEMPLATE { get { return Root + "/v1/users/{0}/media/recent/?access_token={1}"; } }
        public static string GET_USER_FEED_TEMPLATE_BY_CLIENT_ID { get { return Root + "/v1/users/{0}/media/recent/?client_id={1}"; } }

        /// <summary>
        /// Takes one placeholder, the media id. The path ends in a slash, so a query appended by a
        /// caller follows it directly.
        /// </summary>
        public static string ADD_REMOVE_LIKE_TEMPLATE { get { return Root + "/v1/media/{0}/likes/"; } }
    }
}
