// Stand-in for the Portal5 REST API (not the real portal): starts PortalServer on 127.0.0.1 until Enter or SIGTERM.
using System;
using System.Threading;

namespace Portal5Stub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var server = new PortalServer(StubOptions.Parse(args));
            server.Start();
            Console.WriteLine("Portal5 stand-in: " + server.BaseUrl);
            // Без консоли (в фоне) работает до завершения процесса
            if (Console.IsInputRedirected)
                Thread.Sleep(Timeout.Infinite);
            Console.ReadLine();
            server.Dispose();
            return 0;
        }
    }
}
