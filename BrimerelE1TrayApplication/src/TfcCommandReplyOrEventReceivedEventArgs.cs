/*
 * Carries one reply or event as a name, an untyped payload and an error code, all set at
 * construction because the setters are private.
 */
using System;

namespace Brimerel.E1.TrayApplication
{
    public class TfcCommandReplyOrEventReceivedEventArgs : EventArgs
    {
        public TfcCommandReplyOrEventReceivedEventArgs(string eventName, object data, int errorCode)
        {
            EventName = eventName;
            Data = data;
            ErrorCode = errorCode;
        }

        public string EventName { get; private set; }
        public object Data { get; private set; }
        public int ErrorCode { get; private set; }
    }
}
