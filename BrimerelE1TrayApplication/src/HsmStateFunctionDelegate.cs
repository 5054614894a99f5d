/*
 * Delegates for hierarchical state machine states: entry and exit hooks, and a function turning
 * incoming EventArgs into returned EventArgs.
 */
namespace Brimerel.E1.TrayApplication
{
    using System;

    public delegate void HsmStateEntryDelegate(HsmState state);

    public delegate void HsmStateExitDelegate(HsmState state);

    // -------------
    // Hierarchical State Machine delegates
    // -------------
    public delegate EventArgs HsmStateFunctionDelegate(HsmState state, EventArgs args);
}
