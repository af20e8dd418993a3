/*
 * Paging cursors and next-page URL, plus a deprecation warning string, kept as strings.
 */
namespace GalleTro.ApiModels
{
    public class Pagination
    {
        public string next_max_tag_id;
        public string deprecation_warning;
        public string min_tag_id;
        public string max_tag_id;
        public string next_url;
    }
}
