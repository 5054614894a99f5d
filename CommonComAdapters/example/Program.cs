/*
 * Exercises ComAdapter over a hand-built COM counter. It wraps the runtime wrapper from
 * CounterComObject.Create in two adapters and runs Call and TryCall in both forms. It then
 * compares the two adapters, disposes one, and probes that disposed adapter, plus construction
 * over a non-COM object. Every Next call advances the same native counter, so the printed values
 * rise by one each time.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.ComAdapters.Example
{
    /// <summary>
    /// Wraps a hand-built COM object in ComAdapter and runs its calls, printing each result.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var native = new CounterComObject();
            ICounter counter = native.Create();
            Console.WriteLine($"COM object: {counter.GetType()}, IsComObject {Marshal.IsComObject(counter)}, refcount {native.RefCount}");

            // The callback reads native.RefCount when the adapter invokes it, so it prints the
            // count at that moment.
            var adapter = new ComAdapter<ICounter>(counter, c => Console.WriteLine($"Disposing callback: refcount {native.RefCount} before the release"));
            var other = new ComAdapter<ICounter>(counter);
            adapter.Call(c => Console.WriteLine($"Call: Next() = {c.Next()}"));
            adapter.TryCall(c => Console.WriteLine($"TryCall: Next() = {c.Next()}"));
            Console.WriteLine($"Call<int>: {adapter.Call(c => c.Next())}");
            // Both adapters wrap the same counter instance, so the line shows how equality and
            // hashing treat adapters over one COM object.
            Console.WriteLine($"Two adapters over the same object: Equals {adapter.Equals(other)}, == {adapter == other}, same hash {adapter.GetHashCode() == other.GetHashCode()}");

            adapter.Dispose();
            Console.WriteLine($"Dispose: refcount {native.RefCount}");
            Report("Call after Dispose", () => adapter.Call(c => c.Next()));
            bool ran = false;
            // ran stays false unless TryCall invokes the callback, so the printed value shows
            // whether it still runs after Dispose.
            adapter.TryCall(c => ran = true);
            Console.WriteLine($"TryCall after Dispose: callback ran {ran}");
            Report("GetHashCode after Dispose", () => adapter.GetHashCode());
            Report("Non-COM object", () => new ComAdapter<object>(new object()));
        }

        /// <summary>
        /// Catches any exception so one failing probe does not end the run, and prints only the
        /// exception type and the first line of its message.
        /// </summary>
        private static void Report(string what, Action action)
        {
            try
            {
                action();
                Console.WriteLine($"{what}: no exception");
            }
            catch (Exception e)
            {
                Console.WriteLine($"{what}: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
            }
        }
    }
}
