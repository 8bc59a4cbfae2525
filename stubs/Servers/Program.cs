// Starts the stand-ins of the outside servers on loopback: the data hub (and its time-series
// webhooks) and the NPS survey API. Usage: dotnet run -- [--urls http://127.0.0.1:5080] [--data installation.json]
using System;
using System.IO;

namespace Stubs.Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int index = Array.IndexOf(args, "--data");
            string data = index >= 0 ? args[index + 1] : Path.Combine(AppContext.BaseDirectory, "installation.json");
            index = Array.IndexOf(args, "--urls");
            string url = index >= 0 ? args[index + 1] : "http://127.0.0.1:5080";
            var app = StubHost.Start(url, data);
            Console.WriteLine("Stand-ins listening on " + url);
            app.WaitForShutdown();
        }
    }
}
