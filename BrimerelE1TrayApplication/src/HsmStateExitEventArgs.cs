/*
 * Marks an event as a state's exit signal, so HsmState runs Exit for it.
 */
using System;

namespace Brimerel.E1.TrayApplication
{
    public class HsmStateExitEventArgs : EventArgs { }
}
