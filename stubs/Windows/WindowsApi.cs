// Stand-in for the kernel32 event functions (CreateEvent, SetEvent, CloseHandle) that Service
// calls. On .NET for Linux a native handle cannot be waited on, so an event is an EventWaitHandle
// and its handle is the one the runtime's wait subsystem knows; Service may wrap it in a
// SafeWaitHandle and wait on it.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace EvveLor
{
    public static class WindowsApi
    {
        private static readonly ConcurrentDictionary<IntPtr, EventWaitHandle> Events = new ConcurrentDictionary<IntPtr, EventWaitHandle>();

        public static IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName)
        {
            var ev = new EventWaitHandle(bInitialState, bManualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset, lpName);
            IntPtr handle = ev.SafeWaitHandle.DangerousGetHandle();
            Events[handle] = ev;
            return handle;
        }

        public static bool SetEvent(IntPtr hEvent)
        {
            return Events.TryGetValue(hEvent, out var ev) && ev.Set();
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            if (!Events.TryRemove(hObject, out var ev))
            {
                return false;
            }
            ev.Dispose();
            return true;
        }
    }
}
