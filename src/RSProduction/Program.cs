using System;
using System.Threading;
using ALNEVIO.RSProduction.Framework.Infrastructure;

namespace ALNEVIO.RSProduction
{
    public static class Program
    {
        /// <summary>
        /// Starts the program with the settings named by --settings PATH (default settings.json
        /// beside the program) and runs it until Enter or Ctrl+C.
        /// </summary>
        public static int Main(string[] args)
        {
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            new Thread(() =>
            {
                if (Console.In.ReadLine() != null)
                    stop.Set();
            }) { IsBackground = true }.Start();

            return new ConsoleApplication(args).Run(stop);
        }
    }
}
