// Starts the photo-service stand-in: PhotoService PORT DATA-FILE, until it is stopped (Ctrl+C).
using System;
using System.Threading;

namespace PhotoService
{
    static class Program
    {
        static void Main(string[] args)
        {
            Service service = Service.Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Serving " + args[1] + " on " + service.Root);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
