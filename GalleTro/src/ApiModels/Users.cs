/*
 * Holds one page of users plus its pagination and status metadata.
 */
using System.Collections.Generic;

namespace GalleTro.ApiModels
{
    public class Users
    {
        public Pagination pagination;
        public Meta meta;
        public List<UserData> data;
    }
}
