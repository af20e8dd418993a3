// Stand-in for the phone platform's MessageBox: the text goes to the console, where a person
// sees it.
namespace System.Windows
{
    public static class MessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.WriteLine(messageBoxText);
        }
    }
}
