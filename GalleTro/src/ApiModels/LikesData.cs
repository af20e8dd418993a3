/*
 * Like count together with a list of liking users.
 */
using System.Collections.Generic;

namespace GalleTro.ApiModels
{
    public class LikesData
    {
        public List<UserData> data;
        public int count;
    }
}
