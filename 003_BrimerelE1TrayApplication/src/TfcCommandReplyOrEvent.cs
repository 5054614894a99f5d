namespace Brimerel.E1.TrayApplication
{
    public delegate void TfcCommandReplyOrEvent(string eventName, object data = default(object), int error = 0);
}
