/*
 * Holds one page of feed items plus its pagination and status metadata.
 */
using System.Collections.Generic;

namespace GalleTro.ApiModels
{
    public class Feed
    {
        public Pagination pagination;
        public Meta meta;
        public List<FeedItem> data;
    }
}
