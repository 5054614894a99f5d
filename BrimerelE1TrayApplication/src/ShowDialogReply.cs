/*
 * Three outcomes of a dialog request; Incomplete is 0, the default value.
 */
namespace Brimerel.E1.TrayApplication
{
    using System.Windows.Forms;

    public enum ShowDialogReply
    {
        Incomplete,
        Open,
        Busy
    }

}
