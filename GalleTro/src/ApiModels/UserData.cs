/*
 * Basic user profile fields: id, names and profile picture.
 */
namespace GalleTro.ApiModels
{
    public class UserData
    {
        public string username;
        public string profile_picture;
        public string id;
        public string full_name;
    }
}
