/*
 * Tests ComAdapter<T> over the runtime wrapper of a CounterComObject. Calls must reach the native
 * Next, two adapters over one object must compare equal, Dispose must release the native reference
 * and block further use, and a non-COM object must be refused.
 */
using System;
using Common.ComAdapters;
using Common.ComAdapters.Example;
using Xunit;

namespace Tests.ComAdapters
{
    public class ComAdapterTests
    {
        [Fact]
        public void CallsReachTheComObjectAndAdaptersOverItAreEqual()
        {
            ICounter counter = new CounterComObject().Create();
            var adapter = new ComAdapter<ICounter>(counter);
            int seen = 0;

            adapter.Call(c => seen = c.Next());
            adapter.TryCall(c => seen = c.Next());

            // Call and then TryCall move the counter to 1 and then 2, and the next Call returns 3,
            // so each call reached the object once.
            Assert.Equal(2, seen);
            Assert.Equal(3, adapter.Call(c => c.Next()));
            Assert.True(adapter == new ComAdapter<ICounter>(counter));
        }

        [Fact]
        public void DisposeReleasesTheComObjectAndEndsItsUse()
        {
            var native = new CounterComObject();
            int countSeenByCallback = -1;
            var adapter = new ComAdapter<ICounter>(native.Create(), c => countSeenByCallback = native.RefCount);
            bool ran = false;

            adapter.Dispose();
            adapter.TryCall(c => ran = true);

            Assert.True(countSeenByCallback > 0);
            // Create handed the creator's reference to the wrapper, so the count drops to 0 only
            // when Dispose releases it; the callback runs while the count is still above 0.
            Assert.Equal(0, native.RefCount);
            Assert.False(ran);
            Assert.Throws<ObjectDisposedException>(() => adapter.Call(c => c.Next()));
            Assert.Throws<ObjectDisposedException>(() => adapter.GetHashCode());
        }

        [Fact]
        public void NonComObjectIsRefused()
        {
            Assert.Throws<ArgumentException>(() => new ComAdapter<object>(new object()));
        }
    }
}
