using System;
using System.Runtime.InteropServices;

namespace Common.ComAdapters.Example
{
    /// <summary>
    /// A COM interface with one method beyond IUnknown: returns the next number of a counter.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("5B8E1D2C-7A41-4C3E-9F6B-2D0A8C4E1F37")]
    public interface ICounter
    {
        [PreserveSig]
        int Next();
    }

    /// <summary>
    /// A native COM object built by hand: a vtable of QueryInterface, AddRef, Release and Next made from
    /// delegates, with a real reference count. <see cref="Create"/> hands it to the runtime through
    /// Marshal.GetObjectForIUnknown, which gives a System.__ComObject.
    /// </summary>
    public sealed class CounterComObject
    {
        private delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr ppv);
        private delegate uint RefFn(IntPtr self);
        private delegate int NextFn(IntPtr self);

        private static readonly Guid IUnknownId = new Guid("00000000-0000-0000-C000-000000000046");

        // The delegates are kept alive as long as the native object can be called.
        private readonly Delegate[] _slots;
        private readonly IntPtr _vtable;
        private readonly IntPtr _pointer;
        private int _next;

        /// <summary>Current reference count of the native object.</summary>
        public int RefCount { get; private set; }

        public CounterComObject()
        {
            _slots = new Delegate[] { (QueryInterfaceFn)QueryInterface, (RefFn)AddRef, (RefFn)Release, (NextFn)Next };
            _vtable = Marshal.AllocHGlobal(IntPtr.Size * _slots.Length);
            for (int i = 0; i < _slots.Length; i++)
            {
                Marshal.WriteIntPtr(_vtable, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(_slots[i]));
            }
            _pointer = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(_pointer, _vtable);
            RefCount = 1;
        }

        /// <summary>
        /// The runtime's wrapper of this object; the creator's own reference is handed over to it.
        /// </summary>
        public ICounter Create()
        {
            var wrapper = (ICounter)Marshal.GetObjectForIUnknown(_pointer);
            Release(_pointer);
            return wrapper;
        }

        private int QueryInterface(IntPtr self, ref Guid iid, out IntPtr ppv)
        {
            if (iid == IUnknownId || iid == typeof(ICounter).GUID)
            {
                ppv = self;
                AddRef(self);
                return 0;
            }
            ppv = IntPtr.Zero;
            return unchecked((int)0x80004002); // E_NOINTERFACE
        }

        private uint AddRef(IntPtr self)
        {
            return (uint)++RefCount;
        }

        private uint Release(IntPtr self)
        {
            return (uint)--RefCount;
        }

        private int Next(IntPtr self)
        {
            return ++_next;
        }
    }
}
