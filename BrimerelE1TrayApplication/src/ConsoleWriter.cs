/*
 * Timestamps each line and queues it so that one background task, started by Start, prints it to
 * the console at most once every 50 ms; lines sent before Start are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Brimerel.E1.TrayApplication
{
    public static class ConsoleWriter
    {
        private static BlockingCollection<string> blockingCollection = new BlockingCollection<string>();
        private static bool _running = false;

        public static void Start()
        {
            _running = true;
            Task.Run(() =>
            {
                while (true)
                {
                    // Take blocks until a line arrives, so the loop waits without spinning.
                    Console.WriteLine(blockingCollection.Take());
                    Thread.Sleep(50);
                }
            });
        }

        public static void WriteLine(string value)
        {
            if (_running)
            {
                // One reading of the clock gives both the seconds and the milliseconds.
                DateTime now = DateTime.UtcNow;
                blockingCollection.Add(now.ToString(CultureInfo.InvariantCulture) + "." + now.Millisecond.ToString("D3") + " : " + value);
            }
        }
    }
}
