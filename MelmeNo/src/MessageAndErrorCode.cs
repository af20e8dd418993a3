/*
 * Pairs a message text with an integer error code.
 */
namespace MelmeNo
{
    public class MessageAndErrorCode
    {
        public string message;
        public int errorCode;
    }
}
