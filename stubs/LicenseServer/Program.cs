using System;
using System.Threading;

namespace LicenseServer
{
    public static class Program
    {
        /// <summary>Usage: LicenseServer --port N. Runs until the process is stopped.</summary>
        public static int Main(string[] args)
        {
            var index = Array.IndexOf(args, "--port");
            if (index < 0 || index + 1 >= args.Length || !int.TryParse(args[index + 1], out var port))
            {
                Console.Error.WriteLine("Usage: LicenseServer --port N");
                return 2;
            }

            using var server = LicenseServerStandIn.Start(port);
            Console.WriteLine($"Licence server stand-in (always refuses) at {server.Endpoint}");
            Console.WriteLine($"Certificate thumbprint: {server.Certificate.Thumbprint}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
