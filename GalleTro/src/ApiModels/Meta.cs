/*
 * Carries a numeric status code that accompanies a response.
 */
namespace GalleTro.ApiModels
{
    public class Meta
    {
        public int code;
    }
}
