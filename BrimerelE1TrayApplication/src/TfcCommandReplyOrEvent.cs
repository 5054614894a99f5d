/*
 * Callback for a named reply or event; data and error are optional.
 */
namespace Brimerel.E1.TrayApplication
{
    public delegate void TfcCommandReplyOrEvent(string eventName, object data = null, int error = 0);
}
