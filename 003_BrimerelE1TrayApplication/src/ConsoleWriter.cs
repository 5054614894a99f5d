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
        /// <summary>
        /// Messages written before Start are dropped, not buffered.
        /// </summary>
        private static bool _running = false;

        /// <summary>
        /// Each call starts another reader task that never ends, so call this once.
        /// </summary>
        public static void Start()
        {
            _running = true;
            Task.Run(() =>
            {
                while (true)
                {
                    Console.WriteLine(blockingCollection.Take());
                    // Throttles output to at most about 20 lines a second; a burst builds up in
                    // the collection.
                    Thread.Sleep(50);
                }
            });
        }

        public static void WriteLine(string value)
        {
            if (_running)
            {
                // DateTime.UtcNow is read twice, so the millisecond part can come from a later
                // instant than the seconds.
                blockingCollection.Add(DateTime.UtcNow.ToString(CultureInfo.InvariantCulture) + "." + DateTime.UtcNow.Millisecond.ToString("D3") + " : " + value);
            }
        }
    }
}
