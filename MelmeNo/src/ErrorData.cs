/*
 * Holds a service error's code and message; NoError supplies code "0" with empty text.
 */
namespace MelmeNo
{
    public class ErrorData
    {
        public string code;
        public string message;

        public static ErrorData NoError()
        {
            return new ErrorData
            {
                code = "0",
                message = string.Empty
            };
        }
    }
}
