/*
 * Runs one connected instrument through detection, port opening, keep-alive pinging, device and
 * cloud setup, account linking and remote-command execution as a hierarchical state machine built
 * on HsmMachine. Requests and UI notices go out on StateMachineEvents, which the constructor wires
 * to the InstrumentConnection, and the connection's own events come back in through
 * OnStateMachineDispatcher, which dispatches them under a lock shared by every instance. States
 * get static entry, event and exit handlers: entry handlers usually raise a request and start a
 * named timeout, event handlers react to replies or timeout events and choose the next state, and
 * most exit handlers kill the timers their state started. Data for the current session lives on
 * four HsmState subclasses (proxy, link, online and transfer), which descendant handlers find with
 * GetAncestorState. Event handlers return null once they have acted on an event and return the
 * event itself otherwise.
 */
using System;

using Brimerel.E1.CloudWrapper;

namespace Brimerel.E1.TrayApplication
{
/// <summary>
/// Holds the whole state tree as public properties; every handler is static and reaches the tree
/// and the outbound event through state.Machine cast to InstrumentStateMachine.
/// </summary>
public class InstrumentStateMachine : HsmMachine
{
    /// <summary>
    /// Order matters here: wire both event directions, build the states parent-first (each HsmState
    /// constructor receives its parent, so the parent must already exist), attach handlers, choose
    /// initial children, then call Start under the input lock.
    /// </summary>
    public InstrumentStateMachine(InstrumentConnection connection) : base()
    {
        // Events from the connection enter this machine only through OnStateMachineDispatcher,
        // which serializes them with the static lock.
        connection.StateMachineEvents += OnStateMachineDispatcher;
        // Every request, notification and PROXY timeout notice raised with
        // StateMachineEvents?.Invoke reaches connection.OnStateMachineEvents; StartTimeout calls
        // also receive this event's current delegate value.
        StateMachineEvents += connection.OnStateMachineEvents;

        // IsmDetected and IsmLoose have a null parent, so they are the two top-level states;
        // IsmLoose lies outside IsmDetected, so moving there leaves every state beneath
        // IsmDetected.
        IsmDetected = new HsmState("IsmDetected", this, null);
        IsmLoose = new HsmState("IsmLoose", this, null);
        // IsmConnect and IsmProxy are siblings under IsmDetected; IsmProxy's handler sends the
        // machine back to IsmConnect on a PROXY timeout or a device disconnect.
        IsmConnect = new HsmState("IsmConnect", this, IsmDetected);

        // Built as HsmStateProxy because it carries the ping and unlink flags that descendant
        // handlers read and write through GetAncestorState<HsmStateProxy>.
        IsmProxy = new HsmStateProxy("IsmProxy", this, IsmDetected);
        // IsmProxyGetMetadata and IsmProxyInitCloud are direct children of IsmProxy, outside
        // IsmProxyDeviceConnection, so leaving them does not run that grouping state's
        // disconnected-notification exit.
        IsmProxyGetMetadata = new HsmState("IsmProxyGetMetadata", this, IsmProxy);
        IsmProxyInitCloud = new HsmState("IsmProxyInitCloud", this, IsmProxy);

        // Has only an exit handler; it groups the uninitialized, initializing, unlinked, linking
        // and linked states so that leaving any of them for a state outside the group raises
        // ShowDisconnectedNotificationEventArgs.
        IsmProxyDeviceConnection = new HsmState("IsmProxyDeviceConnection", this, IsmProxy);
        // IsmProxyUninitialized and IsmProxyUnlinked are resting states that wait only for a
        // sign-in; neither starts a timer.
        IsmProxyUninitialized = new HsmState("IsmProxyUninitialized", this, IsmProxyDeviceConnection);
        IsmProxyInitialize = new HsmState("IsmProxyInitialize", this, IsmProxyDeviceConnection);
        IsmProxyUnlinked = new HsmState("IsmProxyUnlinked", this, IsmProxyDeviceConnection);
        // Built as HsmStateLink so its three children can store the link code, principal id,
        // private key and certificate on it while pairing runs, and its exit can report the
        // outcome.
        IsmProxyLink = new HsmStateLink("IsmProxyLink", this, IsmProxyDeviceConnection);
        IsmProxyLinkGetCode = new HsmState("IsmProxyLinkGetCode", this, IsmProxyLink);
        IsmProxyLinkShowCode = new HsmState("IsmProxyLinkShowCode", this, IsmProxyLink);
        IsmProxyLinkSave = new HsmState("IsmProxyLinkSave", this, IsmProxyLink);
        IsmProxyLinked = new HsmState("IsmProxyLinked", this, IsmProxyDeviceConnection);

        // Built as HsmStateOnline; it holds the current and previous remote command and the error
        // reported when a command ends, shared by every command state beneath it.
        IsmProxyLinkedOnline = new HsmStateOnline("IsmProxyLinkedOnline", this, IsmProxyLinked);
        IsmProxyLinkedOnlineIdle = new HsmState("IsmProxyLinkedOnlineIdle", this, IsmProxyLinkedOnline);
        // Every command-specific state below is a descendant of this one, whose event handler
        // turns ErrorEventArgs and E1CancelEventArgs into a return to Idle and whose exit handler
        // reports the command result.
        IsmProxyLinkedOnlineRemoteCommand = new HsmState("IsmProxyLinkedOnlineRemoteCommand", this, IsmProxyLinkedOnline);
        // Unknown and Old have no work of their own: each queues an ErrorEventArgs on entry so the
        // parent ends the command with that error.
        IsmProxyLinkedOnlineRemoteCommandUnknown = new HsmState("IsmProxyLinkedOnlineRemoteCommandUnknown", this, IsmProxyLinkedOnlineRemoteCommand);
        IsmProxyLinkedOnlineRemoteCommandOld = new HsmState("IsmProxyLinkedOnlineRemoteCommandOld", this, IsmProxyLinkedOnlineRemoteCommand);
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1 = new HsmState("IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1", this, IsmProxyLinkedOnlineRemoteCommand);
        // Both transfer leaves are HsmStateTransfer, holding the two flags that must both be set
        // before the next transfer step is requested.
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer = new HsmStateTransfer("IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer", this, IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1);
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted = new HsmState("IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted", this, IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1);
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud = new HsmState("IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud", this, IsmProxyLinkedOnlineRemoteCommand);
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer = new HsmStateTransfer("IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer", this, IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud);
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted = new HsmState("IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted", this, IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud);
        // The delete flow mirrors the transfer flows: an outer state with an overall timeout, a
        // working child and a completed-dialog child.
        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1 = new HsmState("IsmProxyLinkedOnlineRemoteCommandDeleteFromE1", this, IsmProxyLinkedOnlineRemoteCommand);
        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete = new HsmState("IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete", this, IsmProxyLinkedOnlineRemoteCommandDeleteFromE1);
        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted = new HsmState("IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted", this, IsmProxyLinkedOnlineRemoteCommandDeleteFromE1);
        // List, UnlinkUser and UpdateSerialNumber are single leaves under the command state; each
        // finishes by moving back to Idle.
        IsmProxyLinkedOnlineRemoteCommandList = new HsmState("IsmProxyLinkedOnlineRemoteCommandList", this, IsmProxyLinkedOnlineRemoteCommand);
        IsmProxyLinkedOnlineRemoteCommandUnlinkUser = new HsmState("IsmProxyLinkedOnlineRemoteCommandUnlinkUser", this, IsmProxyLinkedOnlineRemoteCommand);
        IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber = new HsmState("IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber ", this, IsmProxyLinkedOnlineRemoteCommand);
        // The firmware upgrade runs as a chain of five children: start dialog, package,
        // programming, reboot and verify, each entered from the previous one's handler.
        IsmProxyLinkedOnlineRemoteCommandFwUpgrade = new HsmState("IsmProxyLinkedOnlineRemoteCommandFwUpgrade", this, IsmProxyLinkedOnlineRemoteCommand);
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog = new HsmState("IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog", this, IsmProxyLinkedOnlineRemoteCommandFwUpgrade);
        IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage = new HsmState("IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage", this, IsmProxyLinkedOnlineRemoteCommandFwUpgrade);
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming = new HsmState("IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming", this, IsmProxyLinkedOnlineRemoteCommandFwUpgrade);
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot = new HsmState("IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot", this, IsmProxyLinkedOnlineRemoteCommandFwUpgrade);
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify = new HsmState("IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify", this, IsmProxyLinkedOnlineRemoteCommandFwUpgrade);
        // Shared by the E1 transfer, cloud transfer and delete flows after their completed dialog;
        // it returns the machine to Idle.
        IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog = new HsmState("IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog", this, IsmProxyLinkedOnlineRemoteCommand);

        // Handlers are wired only where a state needs them: IsmLoose gets only an entry handler,
        // IsmProxyDeviceConnection only an exit handler, and IsmProxyUninitialized and
        // IsmProxyUnlinked only an event handler.
        IsmDetected.EntryFunctionPointer = IsmDetected_entryHandler;
        IsmDetected.StateFunctionPointer = IsmDetected_eventHandler;
        IsmLoose.EntryFunctionPointer = IsmLoose_entryHandler;

        IsmConnect.EntryFunctionPointer = IsmConnect_entryHandler;
        IsmConnect.StateFunctionPointer = IsmConnect_eventHandler;
        IsmConnect.ExitFunctionPointer = IsmConnect_exitHandler;

        IsmProxy.EntryFunctionPointer = IsmProxy_entryHandler;
        IsmProxy.StateFunctionPointer = IsmProxy_eventHandler;
        IsmProxy.ExitFunctionPointer = IsmProxy_exitHandler;

        IsmProxyGetMetadata.EntryFunctionPointer = IsmProxyGetMetadata_entryHandler;
        IsmProxyGetMetadata.StateFunctionPointer = IsmProxyGetMetadata_eventHandler;
        IsmProxyGetMetadata.ExitFunctionPointer = IsmProxyGetMetadata_exitHandler;

        IsmProxyInitCloud.EntryFunctionPointer = IsmProxyInitCloud_entryHandler;
        IsmProxyInitCloud.StateFunctionPointer = IsmProxyInitCloud_eventHandler;
        IsmProxyInitCloud.ExitFunctionPointer = IsmProxyInitCloud_exitHandler;

        IsmProxyDeviceConnection.ExitFunctionPointer = IsmProxyDeviceConnection_exitHandler;

        IsmProxyUninitialized.StateFunctionPointer = IsmProxyUninitialized_eventHandler;

        IsmProxyInitialize.EntryFunctionPointer = IsmProxyInitialize_entryHandler;
        IsmProxyInitialize.StateFunctionPointer = IsmProxyInitialize_eventHandler;
        IsmProxyInitialize.ExitFunctionPointer = IsmProxyInitialize_exitHandler;

        IsmProxyUnlinked.StateFunctionPointer = IsmProxyUnlinked_eventHandler;

        IsmProxyLink.EntryFunctionPointer = IsmProxyLink_entryHandler;
        IsmProxyLink.StateFunctionPointer = IsmProxyLink_eventHandler;
        IsmProxyLink.ExitFunctionPointer = IsmProxyLink_exitHandler;

        IsmProxyLinkGetCode.EntryFunctionPointer = IsmProxyLinkGetCode_entryHandler;
        IsmProxyLinkGetCode.StateFunctionPointer = IsmProxyLinkGetCode_eventHandler;
        IsmProxyLinkGetCode.ExitFunctionPointer = IsmProxyLinkGetCode_exitHandler;

        IsmProxyLinkShowCode.EntryFunctionPointer = IsmProxyLinkShowCode_entryHandler;
        IsmProxyLinkShowCode.StateFunctionPointer = IsmProxyLinkShowCode_eventHandler;
        IsmProxyLinkShowCode.ExitFunctionPointer = IsmProxyLinkShowCode_exitHandler;

        IsmProxyLinkSave.EntryFunctionPointer = IsmProxyLinkSave_entryHandler;
        IsmProxyLinkSave.StateFunctionPointer = IsmProxyLinkSave_eventHandler;

        IsmProxyLinked.EntryFunctionPointer = IsmProxyLinked_entryHandler;
        IsmProxyLinked.StateFunctionPointer = IsmProxyLinked_eventHandler;
        IsmProxyLinked.ExitFunctionPointer = IsmProxyLinked_exitHandler;

        IsmProxyLinkedOnline.EntryFunctionPointer = IsmProxyLinkedOnline_entryHandler;
        IsmProxyLinkedOnline.StateFunctionPointer = IsmProxyLinkedOnline_eventHandler;
        IsmProxyLinkedOnline.ExitFunctionPointer = IsmProxyLinkedOnline_exitHandler;

        IsmProxyLinkedOnlineIdle.EntryFunctionPointer = IsmProxyLinkedOnlineIdle_entryHandler;
        IsmProxyLinkedOnlineIdle.StateFunctionPointer = IsmProxyLinkedOnlineIdle_eventHandler;
        IsmProxyLinkedOnlineIdle.ExitFunctionPointer = IsmProxyLinkedOnlineIdle_exitHandler;

        IsmProxyLinkedOnlineRemoteCommand.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommand_entryHandler;
        IsmProxyLinkedOnlineRemoteCommand.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommand_eventHandler;
        IsmProxyLinkedOnlineRemoteCommand.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommand_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandUnknown.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandUnknown_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandUnknown.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandUnknown_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandUnknown.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandUnknown_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandOld.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandOld_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandOld.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandOld_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandOld.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandOld_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandDeleteFromE1_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandDeleteFromE1_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandDeleteFromE1_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandList.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandList_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandList.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandList_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandList.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandList_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandUnlinkUser.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandUnlinkUser_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandUnlinkUser.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandUnlinkUser_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandUnlinkUser.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandUnlinkUser_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandFwUpgrade.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgrade_entryHandler;
        // The firmware states use methods named _stateHandler rather than _eventHandler; they fill
        // the same StateFunctionPointer slot as the others.
        IsmProxyLinkedOnlineRemoteCommandFwUpgrade.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgrade_stateHandler;
        IsmProxyLinkedOnlineRemoteCommandFwUpgrade.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgrade_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog_stateHandler;
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage_stateHandler;
        IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming_stateHandler;
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot_stateHandler;
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify_stateHandler;
        IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify_exitHandler;

        IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog.EntryFunctionPointer = IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog_entryHandler;
        IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog.StateFunctionPointer = IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog_eventHandler;
        IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog.ExitFunctionPointer = IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog_exitHandler;

        // IsmDetected is the top-level initial state and IsmConnect its initial child, so the
        // first leaf reached is the one whose entry raises OpenEventArgs.
        SetInitialState(IsmDetected);

        // These initial children let the transitions that target a composite state land on a leaf;
        // IsmProxyLinked gets none here, and its own handler moves on to IsmProxyLinkedOnline when
        // OnlineStatusEventArgs reports online.
        IsmDetected.SetInitialState(IsmConnect);
        IsmProxy.SetInitialState(IsmProxyGetMetadata);
        IsmProxyLink.SetInitialState(IsmProxyLinkGetCode);
        IsmProxyLinkedOnline.SetInitialState(IsmProxyLinkedOnlineIdle);
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1.SetInitialState(IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer);
        IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud.SetInitialState(IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer);
        IsmProxyLinkedOnlineRemoteCommandDeleteFromE1.SetInitialState(IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete);
        IsmProxyLinkedOnlineRemoteCommandFwUpgrade.SetInitialState(IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog);

        // Start runs under the same static lock as OnStateMachineDispatcher, so an event from the
        // connection cannot be dispatched through that method while the initial entry handlers
        // run.
        lock (_stateMachineInputLock)
        {
            Start();
        }
    }
    /// <summary>
    /// Outbound channel: connection requests (open, ping, metadata, downloads, uploads), UI
    /// requests (dialogs, notifications) and PROXY timeout notices are all raised here.
    /// </summary>
    public event EventHandler<EventArgs> StateMachineEvents;

    /// <summary>
    /// State type for IsmProxy; its three flags are shared between IsmProxy's keep-alive logic and
    /// the command states that pause and resume it.
    /// </summary>
    public class HsmStateProxy : HsmState
    {
        public HsmStateProxy(string name, HsmMachine machine, HsmState parentState) : base(name, machine, parentState)
        {
            // Ponged and Online are set again by IsmProxy_entryHandler on each entry, while
            // AcceptUnlink is not reset there and keeps its value across re-entries of IsmProxy.
            Ponged = false;
            Online = false;
            AcceptUnlink = true;
        }

        /// <summary>
        /// True once a pong has arrived since the last ping; command states that pause PING set it
        /// to true before restarting PING, so the resumed cycle begins with a ping instead of a
        /// PROXY timeout.
        /// </summary>
        public bool Ponged { get; set; }
        /// <summary>
        /// Mirrors the last DeviceStatusEventArgs and selects a CLOUD ping when true and a PROXY
        /// ping when false.
        /// </summary>
        public bool Online { get; set; }
        /// <summary>
        /// Decides whether an offline unlinkUser command runs or is routed to the Old state;
        /// cleared when linking succeeds and set again once the offline command batch is reported
        /// handled.
        /// </summary>
        public bool AcceptUnlink { get; set; }
    }

    /// <summary>
    /// State type for IsmProxyLink; the children write into it so that the exit handler can report
    /// LinkCode and Result together in one LinkUserAckEventArgs.
    /// </summary>
    public class HsmStateLink : HsmState
    {
        public HsmStateLink(string name, HsmMachine machine, HsmState parentState) : base(name, machine, parentState)
        {
            // UnknownError stays the reported result when the link state is left before success,
            // an error or a cancel has been recorded, for example on a PROXY timeout back to
            // IsmConnect.
            Result = ProxyError.UnknownError;
            LinkCode = string.Empty;
            PrincipalId = string.Empty;
            PrivateKey = null;
            Certificate = null;
        }

        /// <summary>
        /// Set to the LinkingErrorEventArgs error, CancelledByTheUser, or NoError by
        /// IsmProxyLinkSave before IsmProxyLink is left.
        /// </summary>
        public ProxyError Result { get; set; }
        /// <summary>
        /// Filled by IsmProxyLinkGetCode only with a non-blank code; passed on to InitLinkUser,
        /// UnsubscribeLinkUser, SaveUser and the final LinkUserAck.
        /// </summary>
        public string LinkCode { get; set; }
        public string PrincipalId { get;  set; }
        /// <summary>
        /// PrincipalId, PrivateKey and Certificate are copied from LinkUserEventArgs and handed to
        /// SaveUserEventArgs; IsmProxyLink_entryHandler does not clear them, so they keep the
        /// values of the last attempt until overwritten.
        /// </summary>
        public byte[] PrivateKey { get; set; }
        public byte[] Certificate { get; set; }
    }

    /// <summary>
    /// State type for IsmProxyLinkedOnline; Command is the command being executed, OldCommand the
    /// last one dispatched from Idle, and Error the outcome sent with RemoteCommandResultEventArgs.
    /// </summary>
    public class HsmStateOnline : HsmState
    {
        public HsmStateOnline(string name, HsmMachine machine, HsmState parentState) : base(name, machine, parentState)
        {
            Command = null;
            OldCommand = null;
            Error = ProxyError.UnknownError;
        }

        public Command Command { get; set; }
        /// <summary>
        /// Compared by ExecutionId in the Idle handler to recognise a command delivered a second
        /// time.
        /// </summary>
        public Command OldCommand { get; set; }
        /// <summary>
        /// Typed object so it can hold both the ProxyError values set in this class and the Error
        /// carried by ErrorEventArgs.
        /// </summary>
        public object Error { get; set; }
    }

    /// <summary>
    /// State type for both transfer leaves; Downloaded and Timeout form a two-event rendezvous and
    /// FilePath keeps the local file from the E1 download for the cloud upload.
    /// </summary>
    public class HsmStateTransfer : HsmState
    {
        public HsmStateTransfer(string name, HsmMachine machine, HsmState parentState) : base(name, machine, parentState)
        {
            Downloaded = false;
            Timeout = false;
            FilePath = string.Empty;
        }

        /// <summary>
        /// Set by DownloadCompletedEventArgs; whichever of this flag and Timeout is set second
        /// triggers the next request.
        /// </summary>
        public bool Downloaded { get; set; }
        /// <summary>
        /// Set when the DIALOG timer expires, which is started once the transfer dialog is reported
        /// visible.
        /// </summary>
        public bool Timeout { get; set; }
        /// <summary>
        /// Used only by the cloud transfer; copied into UploadInfo.FilePath before the upload
        /// request.
        /// </summary>
        public string FilePath { get; set; }
    }

    /// <summary>
    /// Public state references; the static handlers name transition targets through these, so
    /// replacing one after construction changes where transitions go but not how that state is
    /// wired.
    /// </summary>
    public HsmState IsmDetected { get; set; }
    public HsmState IsmLoose { get; set; }
    public HsmState IsmConnect { get; set; }
    /// <summary>
    /// The three typed properties below are the ones reached through GetAncestorState; their
    /// handlers cast state to the same subclass.
    /// </summary>
    public HsmStateProxy IsmProxy { get; set; }
    public HsmState IsmProxyGetMetadata { get; set; }
    public HsmState IsmProxyInitCloud { get; set; }
    public HsmState IsmProxyDeviceConnection { get; set; }
    public HsmState IsmProxyUninitialized { get; set; }
    public HsmState IsmProxyInitialize { get; set; }
    public HsmState IsmProxyUnlinked { get; set; }
    public HsmStateLink IsmProxyLink { get; set; }
    public HsmState IsmProxyLinkGetCode { get; set; }
    public HsmState IsmProxyLinkShowCode { get; set; }
    public HsmState IsmProxyLinkSave { get; set; }
    public HsmState IsmProxyLinked { get; set; }
    public HsmStateOnline IsmProxyLinkedOnline { get; set; }
    public HsmState IsmProxyLinkedOnlineIdle { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommand { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandUnknown { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandOld { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1 { get; set; }
    public HsmStateTransfer IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud { get; set; }
    public HsmStateTransfer IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandDeleteFromE1 { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandList { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandUnlinkUser { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandFwUpgrade { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot { get; set; }
    public HsmState IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify { get; set; }

#region Handlers
    /// <summary>
    /// Runs when IsmDetected is entered, which happens on Start because it is the top-level initial
    /// state.
    /// </summary>
    static void IsmDetected_entryHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.DeviceDetectedEventArgs());
    }
    /// <summary>
    /// Moves to IsmLoose on DeviceLostEventArgs and returns null for every event, including those
    /// it does not act on, so nothing reaching this handler is passed back unhandled.
    /// </summary>
    static EventArgs IsmDetected_eventHandler(HsmState state, EventArgs args)
    {
        // IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot returns null for DeviceLostEventArgs in
        // its own handler, so the device loss expected during a reboot is absorbed there.
        if (args is InstrumentStateMachineEvents.DeviceLostEventArgs)
        {
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmLoose, false);
        }

        return null;
    }

    /// <summary>
    /// Asks the connection to open the device; runs on first entry and again on each self re-entry
    /// after an OPEN or CONNECT timeout.
    /// </summary>
    static void IsmConnect_entryHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.OpenEventArgs());
    }
    /// <summary>
    /// Waits for the device to answer a PROXY ping. Opened sends the ping, clears any dialog with
    /// ClearDialogEventArgs(0) and starts CONNECT; a Pong then moves to IsmProxy. A port-open error
    /// starts OPEN so the open is retried when it expires. Other errors and timeouts with other ids
    /// are swallowed; other event types are returned.
    /// </summary>
    static EventArgs IsmConnect_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.PongEventArgs)
        {
            // A pong is accepted whether or not CONNECT is still running; the exit handler kills
            // both timers on the way out.
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxy, false);
        }
        else if (args is InstrumentStateMachineEvents.ErrorEventArgs)
        {
            // Only a comm-port open failure schedules a retry; any other ErrorEventArgs is
            // consumed with no action and the machine stays in IsmConnect.
            if ((ProxyError)((InstrumentStateMachineEvents.ErrorEventArgs)args).Error == ProxyError.E1CommPortOpenError)
            {
                InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.OPEN);
            }
        }
        else if (args is InstrumentStateMachineEvents.OpenedEventArgs)
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.PingEventArgs(InstrumentStateMachineEvents.PingEventArgs.PingType.PROXY));
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ClearDialogEventArgs(0));
            // CONNECT bounds the wait for the pong to this ping; if it fires first, the state is
            // re-entered below.
            InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CONNECT);
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs)
        {
            // On CONNECT or OPEN the machine re-enters IsmConnect itself, which runs exit then
            // entry again. That kills both timeouts and sends a fresh Open request.
            if (((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CONNECT ||
                ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.OPEN)
            {
                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmConnect, true);
            }
        }
        else
        {
            // Only unmatched event types go back to the caller; the timeout and error branches
            // above return null even when their id or error did not match.
            return args;
        }

        return null;
    }
    /// <summary>
    /// Kills both timers because either may be running: OPEN after a port error, CONNECT after
    /// Opened; this also applies on the self re-entry.
    /// </summary>
    static void IsmConnect_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.OPEN);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CONNECT);
    }

    /// <summary>
    /// This class defines no event handler for IsmLoose; its entry only reports the loss to the
    /// connection.
    /// </summary>
    static void IsmLoose_entryHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.LooseEventArgs());
    }

    /// <summary>
    /// Starts the keep-alive cycle: Ponged set to true makes the first PING expiry send a ping
    /// instead of declaring the link lost, and Online starts false so that ping is a PROXY ping
    /// until DeviceStatusEventArgs says otherwise.
    /// </summary>
    static void IsmProxy_entryHandler(HsmState state)
    {
        (state as HsmStateProxy).Ponged = true;
        (state as HsmStateProxy).Online = false;
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
    }
    /// <summary>
    /// Keep-alive and loss detection for the states under IsmProxy. Example: PING expires with
    /// Ponged true, so Ponged becomes false, a ping goes out and PING restarts; a pong sets Ponged
    /// true before the next expiry. If the next expiry finds Ponged still false, a PROXY timeout is
    /// raised instead, and a PROXY timeout or DeviceDisconnectedEventArgs arriving here sends the
    /// machine to IsmConnect.
    /// </summary>
    static EventArgs IsmProxy_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.TimeoutEventArgs)
        {
            if (((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING)
            {
                // No pong arrived since the previous ping; PING is not restarted on this path, so
                // the cycle stops and a PROXY timeout is raised on StateMachineEvents.
                if (!(state as HsmStateProxy).Ponged)
                {
                    (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.TimeoutEventArgs(InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PROXY));
                }
                else
                {
                    (state as HsmStateProxy).Ponged = false;
                    (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.PingEventArgs((state as HsmStateProxy).Online ? InstrumentStateMachineEvents.PingEventArgs.PingType.CLOUD : InstrumentStateMachineEvents.PingEventArgs.PingType.PROXY));
                    // Restarted only after a successful round, so each PING period allows one ping
                    // and its pong.
                    InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
                }
            }
            else if (((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PROXY)
            {
                // Several failure paths below raise a PROXY TimeoutEventArgs on
                // StateMachineEvents; when a PROXY timeout arrives as input here, the machine
                // returns to IsmConnect, whose entry sends a new Open request.
                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmConnect, false);
            }
            else
            {
                // Timeout ids other than PING and PROXY are returned so other handlers can act on
                // them.
                return args;
            }
        }
        else if (args is InstrumentStateMachineEvents.PongEventArgs)
        {
            (state as HsmStateProxy).Ponged = true;
        }
        else if (args is InstrumentStateMachineEvents.DeviceStatusEventArgs)
        {
            (state as HsmStateProxy).Online = ((InstrumentStateMachineEvents.DeviceStatusEventArgs)args).Online;
        }
        else if (args is InstrumentStateMachineEvents.DeviceDisconnectedEventArgs)
        {
            // A disconnect takes the same way back as a PROXY timeout, leaving every state under
            // IsmProxy and running their exit handlers.
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmConnect, false);
        }
        else
        {
            return args;
        }

        // Pong and DeviceStatus events are consumed here after updating the flags, so command
        // states never see them.
        return null;
    }
    /// <summary>
    /// PING is the only timer IsmProxy starts; the command states that pause it restart it in their
    /// own exit handlers.
    /// </summary>
    static void IsmProxy_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
    }

    /// <summary>
    /// First step inside IsmProxy: request device metadata, bounded by METADATA.
    /// </summary>
    static void IsmProxyGetMetadata_entryHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.GetMetadataEventArgs());
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.METADATA);
    }
    /// <summary>
    /// Chooses the setup path from the metadata: without a device id it shows the connected
    /// notification with true and goes to IsmProxyUninitialized; with one it goes to
    /// IsmProxyInitCloud, which picks the notification flag later from the principal id. A METADATA
    /// timeout raises a PROXY timeout instead of changing state here.
    /// </summary>
    static EventArgs IsmProxyGetMetadata_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.MetadataEventArgs)
        {
            // A null serial number leaves the machine's Name unchanged.
            if (((InstrumentStateMachineEvents.MetadataEventArgs)args).SerialNumber != null)
            {
                state.Machine.Name = ((InstrumentStateMachineEvents.MetadataEventArgs)args).SerialNumber;
            }

            if (!((InstrumentStateMachineEvents.MetadataEventArgs)args).HasDeviceId)
            {
                (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowConnectedNotificationEventArgs(true));
                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyUninitialized, false);
            }
            else
            {
                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyInitCloud, false);
            }
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.METADATA)
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.TimeoutEventArgs(InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PROXY));
        }
        else
        {
            // Other event types, including timeouts with other ids, are returned.
            return args;
        }

        return null;
    }
    /// <summary>
    /// Kills METADATA on any exit, including one caused by a PROXY timeout or disconnect in
    /// IsmProxy.
    /// </summary>
    static void IsmProxyGetMetadata_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.METADATA);
    }

    /// <summary>
    /// Waits for the user to sign in; SignInEventArgs starts device initialization and every other
    /// event is returned.
    /// </summary>
    static EventArgs IsmProxyUninitialized_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.SignInEventArgs)
        {
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyInitialize, false);
        }
        else
        {
            return args;
        }

        return null;
    }

    /// <summary>
    /// Two-step setup: device initialization first, bounded by INITIALIZE; the cloud step starts
    /// only after InitializedEventArgs.
    /// </summary>
    static void IsmProxyInitialize_entryHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.InitializeEventArgs());
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.INITIALIZE);
    }
    /// <summary>
    /// InitializedEventArgs swaps the INITIALIZE timer for CLOUD_INITIALIZE and asks for cloud
    /// initialization; CloudInitializedEventArgs then starts linking. InitializationErrorEventArgs
    /// at either step goes back to IsmProxyUninitialized to wait for another sign-in, while either
    /// timer expiring raises a PROXY timeout.
    /// </summary>
    static EventArgs IsmProxyInitialize_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.InitializedEventArgs)
        {
            // Killed here because the state is not left at this point and only the exit handler
            // would otherwise stop it.
            InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.INITIALIZE);
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.CloudInitializeEventArgs());
            InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLOUD_INITIALIZE);
        }
        else if (args is InstrumentStateMachineEvents.CloudInitializedEventArgs)
        {
            // After a fresh initialization the device has no linked user, so linking starts
            // directly, without the IsmProxyUnlinked wait.
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLink, false);
        }
        else if (args is InstrumentStateMachineEvents.InitializationErrorEventArgs)
        {
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyUninitialized, false);
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && (((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.INITIALIZE ||
            ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLOUD_INITIALIZE))
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.TimeoutEventArgs(InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PROXY));
        }
        else
        {
            return args;
        }

        return null;
    }
    /// <summary>
    /// Kills both because the state may be left during either step.
    /// </summary>
    static void IsmProxyInitialize_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.INITIALIZE);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLOUD_INITIALIZE);
    }

    /// <summary>
    /// Path for a device that already has a device id: only the cloud step is repeated, bounded by
    /// CLOUD_INITIALIZE.
    /// </summary>
    static void IsmProxyInitCloud_entryHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.CloudInitializeEventArgs());
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLOUD_INITIALIZE);
    }
    /// <summary>
    /// The principal id decides the path: present goes straight to IsmProxyLinked with
    /// ShowConnectedNotification(false); absent goes to IsmProxyUnlinked with
    /// ShowConnectedNotification(true). An initialization error and the CLOUD_INITIALIZE timeout
    /// both raise a PROXY timeout.
    /// </summary>
    static EventArgs IsmProxyInitCloud_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.CloudInitializedEventArgs)
        {
            if (((InstrumentStateMachineEvents.CloudInitializedEventArgs)args).HasPrincipalId)
            {
                (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowConnectedNotificationEventArgs(false));
                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinked, true);
            }
            else
            {
                (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowConnectedNotificationEventArgs(true));
                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyUnlinked, true);
            }
        }
        else if (args is InstrumentStateMachineEvents.InitializationErrorEventArgs ||
                (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLOUD_INITIALIZE))
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.TimeoutEventArgs(InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PROXY));
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyInitCloud_exitHandler(HsmState state)
    {
        // Kills CLOUD_INITIALIZE on any exit, whether by success or by an ancestor's transition.
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLOUD_INITIALIZE);
    }

    /// <summary>
    /// Runs when the machine leaves the IsmProxyDeviceConnection group, for instance on a PROXY
    /// timeout back to IsmConnect, whichever child was active.
    /// </summary>
    static void IsmProxyDeviceConnection_exitHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowDisconnectedNotificationEventArgs());
    }

    /// <summary>
    /// SignInEventArgs starts linking; unlike IsmProxyUninitialized, device initialization is not
    /// repeated.
    /// </summary>
    static EventArgs IsmProxyUnlinked_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.SignInEventArgs)
        {
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLink, true);
        }
        else
        {
            return args;
        }

        return null;
    }

    /// <summary>
    /// Clears the result and code of any earlier pairing attempt before IsmProxyLinkGetCode asks
    /// for a new code.
    /// </summary>
    static void IsmProxyLink_entryHandler(HsmState state)
    {
        (state as HsmStateLink).Result = ProxyError.UnknownError;
        (state as HsmStateLink).LinkCode = string.Empty;
    }
    /// <summary>
    /// Collects the outcome of the link children. LinkedEventArgs, queued by IsmProxyLinkSave,
    /// clears the dialog with ClearDialogEventArgs(2000), blocks offline unlinks and moves to
    /// IsmProxyLinked. LinkingErrorEventArgs, from the connection or queued by a child timeout, and
    /// E1CancelEventArgs record the result and go to IsmProxyUnlinked. The exit handler then
    /// reports LinkCode and Result.
    /// </summary>
    static EventArgs IsmProxyLink_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.LinkedEventArgs)
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ClearDialogEventArgs(2000));
            // Newly linked: offline unlinkUser commands that arrive before the offline batch is
            // reported handled are routed to the Old state instead of being executed.
            GetAncestorState<HsmStateProxy>(state).AcceptUnlink = false;
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinked, true);
        }
        else if (args is InstrumentStateMachineEvents.LinkingErrorEventArgs)
        {
            (state as HsmStateLink).Result = ((InstrumentStateMachineEvents.LinkingErrorEventArgs)args).Error;

            // PrincipalIdInUse with a non-blank principal id in Data shows the already-paired
            // error; when Data is blank or not a string nothing is shown. Every other error shows
            // the generic connection error.
            if ((state as HsmStateLink).Result == ProxyError.PrincipalIdInUse)
            {
                string principalId = ((InstrumentStateMachineEvents.LinkingErrorEventArgs)args).Data as string;
                if (!string.IsNullOrWhiteSpace(principalId))
                {
                    (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowAnotherUserAlreadyPairedErrorEventArgs(principalId));
                }
            }
            else
            {
                (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowConnectionErrorEventArgs());
            }

            // Every failure waits for another sign-in in IsmProxyUnlinked rather than retrying on
            // its own.
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyUnlinked, true);
        }
        else if (args is InstrumentStateMachineEvents.E1CancelEventArgs)
        {
            (state as HsmStateLink).Result = ProxyError.CancelledByTheUser;
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyUnlinked, true);
        }
        else
        {
            return args;
        }

        return null;
    }
    /// <summary>
    /// Sends the pairing outcome on each exit, including exits caused by ancestors; LinkCode can
    /// still be empty if no code was obtained.
    /// </summary>
    static void IsmProxyLink_exitHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.LinkUserAckEventArgs((state as HsmStateLink).LinkCode, (state as HsmStateLink).Result));
    }

    /// <summary>
    /// Requests a link code and bounds the wait with LINKCODE.
    /// </summary>
    static void IsmProxyLinkGetCode_entryHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.GetLinkCodeEventArgs());
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.LINKCODE);
    }
    /// <summary>
    /// A null, empty or whitespace code triggers a new request without restarting LINKCODE, so the
    /// first timer bounds all retries. A LINKCODE expiry is queued as
    /// LinkingErrorEventArgs(Timeout), so IsmProxyLink's handler runs the error path.
    /// </summary>
    static EventArgs IsmProxyLinkGetCode_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.LinkCodeEventArgs)
        {
            if (!string.IsNullOrWhiteSpace(((InstrumentStateMachineEvents.LinkCodeEventArgs)args).Linkcode))
            {
                (GetAncestorState<HsmStateLink>(state)).LinkCode = ((InstrumentStateMachineEvents.LinkCodeEventArgs)args).Linkcode;
                // The code is stored on the ancestor before the change so IsmProxyLinkShowCode's
                // entry can read it.
                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkShowCode, true);
            }
            else
            {
                (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.GetLinkCodeEventArgs());
            }
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.LINKCODE)
        {
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.LinkingErrorEventArgs(ProxyError.Timeout));
        }
        else
        {
            return args;
        }

        return null;
    }
    /// <summary>
    /// Stops the link-code subscription whichever way the state is left.
    /// </summary>
    static void IsmProxyLinkGetCode_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.LINKCODE);

        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.UnsubscribeLinkCodeEventArgs());
    }

    /// <summary>
    /// Passes the stored code on with InitLinkUserEventArgs and bounds the wait for the user's
    /// confirmation with LINKUSER.
    /// </summary>
    static void IsmProxyLinkShowCode_entryHandler(HsmState state)
    {
        HsmStateLink ancestor = GetAncestorState<HsmStateLink>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.InitLinkUserEventArgs(ancestor.LinkCode));
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.LINKUSER);
    }
    /// <summary>
    /// LinkUserEventArgs carries the credentials; they are stored on IsmProxyLink before the change
    /// to IsmProxyLinkSave so that state's entry can read them. A LINKUSER expiry becomes a queued
    /// LinkingErrorEventArgs(Timeout), like the code timeout.
    /// </summary>
    static EventArgs IsmProxyLinkShowCode_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.LinkUserEventArgs)
        {
            HsmStateLink ancestor = GetAncestorState<HsmStateLink>(state);
            ancestor.PrincipalId = ((InstrumentStateMachineEvents.LinkUserEventArgs)args).PrincipalId;
            ancestor.PrivateKey = ((InstrumentStateMachineEvents.LinkUserEventArgs)args).PrivateKey;
            ancestor.Certificate = ((InstrumentStateMachineEvents.LinkUserEventArgs)args).Certificate;
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkSave, true);
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.LINKUSER)
        {
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.LinkingErrorEventArgs(ProxyError.Timeout));
        }
        else
        {
            return args;
        }

        return null;
    }
    /// <summary>
    /// Unsubscribes with the same LinkCode the entry used, which stays unchanged while this state
    /// is active.
    /// </summary>
    static void IsmProxyLinkShowCode_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.LINKUSER);

        HsmStateLink ancestor = GetAncestorState<HsmStateLink>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.UnsubscribeLinkUserEventArgs(ancestor.LinkCode));
    }

    /// <summary>
    /// Sends all four linking values in one SaveUserEventArgs; no timer is started, so this state
    /// waits for UserSavedEventArgs or an ancestor's transition.
    /// </summary>
    static void IsmProxyLinkSave_entryHandler(HsmState state)
    {
        HsmStateLink ancestor = GetAncestorState<HsmStateLink>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.SaveUserEventArgs(ancestor.LinkCode, ancestor.PrincipalId, ancestor.PrivateKey, ancestor.Certificate));
    }
    /// <summary>
    /// Sets Result to NoError first so IsmProxyLink's exit reports success, then queues
    /// LinkedEventArgs for IsmProxyLink's handler to make the transition.
    /// </summary>
    static EventArgs IsmProxyLinkSave_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.UserSavedEventArgs)
        {
            GetAncestorState<HsmStateLink>(state).Result = ProxyError.NoError;
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.LinkedEventArgs());
        }
        else
        {
            return args;
        }

        return null;
    }

    /// <summary>
    /// Turns device-status polling on at the connection while linked; the exit handler turns it
    /// off.
    /// </summary>
    static void IsmProxyLinked_entryHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.SetGetDeviceStatusEventArgs(true));
    }
    /// <summary>
    /// An online report moves to IsmProxyLinkedOnline; an offline report queues
    /// DeviceStatusEventArgs(false), which IsmProxy's handler uses to switch pings back to PROXY.
    /// </summary>
    static EventArgs IsmProxyLinked_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.OnlineStatusEventArgs)
        {
            if (((InstrumentStateMachineEvents.OnlineStatusEventArgs)args).Online)
            {
                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnline, false);
            }
            else
            {
                state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.DeviceStatusEventArgs(false));
            }
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinked_exitHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.SetGetDeviceStatusEventArgs(false));
    }

    /// <summary>
    /// Four steps on entry: queue DeviceStatusEventArgs(true) so IsmProxy sends CLOUD pings,
    /// subscribe to offline commands, start the CLOUD_STATUS poll, and start OFFLINE_CMDS to bound
    /// how long the offline batch may take.
    /// </summary>
    static void IsmProxyLinkedOnline_entryHandler(HsmState state)
    {
        state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.DeviceStatusEventArgs(true));
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.SubscribeOfflineRemoteCommandsEventArgs());
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLOUD_STATUS);
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.OFFLINE_CMDS);
    }
    /// <summary>
    /// When the offline batch is handled it allows unlinks again and swaps the offline subscription
    /// for the live one. Cloud status is polled: each CLOUD_STATUS expiry asks for status and
    /// restarts the timer, and an offline reply raises a PROXY timeout, as does an OFFLINE_CMDS
    /// expiry.
    /// </summary>
    static EventArgs IsmProxyLinkedOnline_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.OfflineRemoteCommandsHandledEventArgs)
        {
            // Killed so the PROXY timeout on OFFLINE_CMDS is not raised after a successful batch.
            InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.OFFLINE_CMDS);

            (GetAncestorState<HsmStateProxy>(state)).AcceptUnlink = true;
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.UnsubscribeOfflineRemoteCommandsEventArgs());
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.SubscribeRemoteCommandsEventArgs());
        }
        else if (args is InstrumentStateMachineEvents.CloudStatusEventArgs)
        {
            // An online cloud status needs no action and is consumed.
            if (!((InstrumentStateMachineEvents.CloudStatusEventArgs)args).Online)
            {
                (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.TimeoutEventArgs(InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PROXY));
            }
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.OFFLINE_CMDS)
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.TimeoutEventArgs(InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PROXY));
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLOUD_STATUS)
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.GetCloudStatusEventArgs());
            InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLOUD_STATUS);
        }
        else
        {
            // Command events are not matched here; they are handled in Idle and the command
            // states.
            return args;
        }

        return null;
    }
    /// <summary>
    /// Undoes every entry step and queues DeviceStatusEventArgs(false) so IsmProxy returns to PROXY
    /// pings; both unsubscribe events go out because the state may be left before or after the
    /// offline batch finished.
    /// </summary>
    static void IsmProxyLinkedOnline_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLOUD_STATUS);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.OFFLINE_CMDS);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.UnsubscribeOfflineRemoteCommandsEventArgs());
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.UnsubscribeRemoteCommandsEventArgs());
        state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.DeviceStatusEventArgs(false));
    }

    /// <summary>
    /// CLEAR_DIALOG is one-shot: its expiry sends ClearDialogEventArgs(2000) and is not restarted,
    /// so each return to Idle schedules one clear.
    /// </summary>
    static void IsmProxyLinkedOnlineIdle_entryHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLEAR_DIALOG);
    }
    /// <summary>
    /// Entry point for remote commands. A null RemoteCommand is consumed and ignored. A command
    /// other than unlinkUser that repeats the previous ExecutionId re-sends the stored result
    /// without running again. Otherwise the command is routed to the Old state or dispatched by
    /// Key, then remembered in OldCommand.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineIdle_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.RemoteCommandEventArgs)
        {
            // Both ancestors exist for Idle: HsmStateOnline is its parent and HsmStateProxy lies
            // further up, so neither lookup returns null here.
            HsmStateProxy ancestorProxy = GetAncestorState<HsmStateProxy>(state);
            HsmStateOnline ancestorOnline = GetAncestorState<HsmStateOnline>(state);

            Command cmd = ((InstrumentStateMachineEvents.RemoteCommandEventArgs)args).RemoteCommand;
            if (cmd != null)
            {
                // The principal id and offline flag come from the event, not the command, and are
                // written onto the command before any check uses them.
                cmd.CurrentUserPrincipalId = ((InstrumentStateMachineEvents.RemoteCommandEventArgs)args).CurrentUserPrincipalId;
                cmd.IsOfflineCommand = ((InstrumentStateMachineEvents.RemoteCommandEventArgs)args).IsOffline;

                // Repeat check: if OldCommand has ExecutionId E and a new non-unlinkUser command
                // also has E, the stored Command and Error are reported again and the machine
                // stays in Idle; OldCommand is not updated in that case.
                if ((cmd.Key != "unlinkUser") && (ancestorOnline.OldCommand != null) && (ancestorOnline.OldCommand.ExecutionId == cmd.ExecutionId))
                {
                    (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.RemoteCommandResultEventArgs(ancestorOnline.Command, ancestorOnline.Error));
                }
                else
                {
                    // Because && binds tighter than ||, the test reads: offline, not
                    // E1_UPDATE_SERIAL_NUM, and either not unlinkUser or unlinks not accepted.
                    // Example: an offline FILE_TRANSFER_TO_E1 goes to Old; an offline unlinkUser
                    // while AcceptUnlink is true runs; an online command or an offline serial
                    // update reaches the switch.
                    if (cmd.IsOfflineCommand && (cmd.Key != "E1_UPDATE_SERIAL_NUM") && ((cmd.Key != "unlinkUser") || (cmd.Key == "unlinkUser") && !ancestorProxy.AcceptUnlink))
                    {
                        // Command is set before the change so the Old state's error path reports
                        // this command.
                        ancestorOnline.Command = cmd;
                        state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandOld, false);
                        ConsoleWriter.WriteLine(((InstrumentStateMachineEvents.RemoteCommandEventArgs)args).SerialNumber + " offline cmd " + ancestorOnline.Command.Key + " " + ancestorOnline.Command.ExecutionId);
                    }
                    else
                    {
                        ancestorOnline.Command = cmd;
                        ConsoleWriter.WriteLine(((InstrumentStateMachineEvents.RemoteCommandEventArgs)args).SerialNumber + (cmd.IsOfflineCommand ? " offline" : string.Empty) + " cmd " + ancestorOnline.Command.Key + " " + ancestorOnline.Command.ExecutionId);
                        // Each known key selects the command's own subtree; any other key goes to
                        // the Unknown state, which fails the command with
                        // UnsupportedRemoteCommand.
                        switch (ancestorOnline.Command.Key)
                        {
                            case "FILE_TRANSFER_TO_E1":
                                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1, false);
                                break;
                            case "FILE_TRANSFER_TO_CLOUD":
                                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud, false);
                                break;
                            case "DELETE_FILE_ON_E1":
                                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandDeleteFromE1, false);
                                break;
                            case "GET_FILE_LIST_FROM_E1":
                                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandList, false);
                                break;
                            case "unlinkUser":
                                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandUnlinkUser, false);
                                break;
                            case "E1_UPDATE_SERIAL_NUM":
                                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber, false);
                                break;
                            case "UPDATE_DEVICE_FIRMWARE":
                                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandFwUpgrade, false);
                                break;
                            default:
                                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandUnknown, false);
                                break;
                        }
                    }

                    // Recorded after both the Old route and the switch, so a later command with
                    // the same ExecutionId is treated as a repeat.
                    ancestorOnline.OldCommand = cmd;
                }
            }
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLEAR_DIALOG)
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ClearDialogEventArgs(2000));
        }
        else
        {
            // Other events are returned, including timeouts other than CLEAR_DIALOG.
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineIdle_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.CLEAR_DIALOG);
    }

    /// <summary>
    /// Resets Error on each new command so the exit handler does not report a previous command's
    /// outcome; FwUpgrade's entry does the same for its subtree.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommand_entryHandler(HsmState state)
    {
        GetAncestorState<HsmStateOnline>(state).Error = ProxyError.UnknownError;
    }
    /// <summary>
    /// Common error handling for the command states: an ErrorEventArgs stores its error and
    /// E1CancelEventArgs stores CancelledByTheUser, then the machine returns to Idle and the exit
    /// handler reports. DeviceLostEventArgs and PROXY timeouts set ConnectionLost but are still
    /// returned, so the result sent on exit carries that error.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommand_eventHandler(HsmState state, EventArgs args)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);

        if (args is InstrumentStateMachineEvents.ErrorEventArgs)
        {
            ancestor.Error = ((InstrumentStateMachineEvents.ErrorEventArgs)args).Error;
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineIdle, false); }
        else if (args is InstrumentStateMachineEvents.E1CancelEventArgs)
        {
            ancestor.Error = ProxyError.CancelledByTheUser;
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineIdle, false);
        }
        else
        {
            // ConnectionLost is recorded without consuming the event, so the ancestors' handling
            // of the loss still takes place.
            if (args is InstrumentStateMachineEvents.DeviceLostEventArgs ||
                (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PROXY))
            {
                ancestor.Error = ProxyError.ConnectionLost;
            }

            return args;
        }

        return null;
    }
    /// <summary>
    /// Reports Command and Error on each exit from the command subtree, whether it ends in success,
    /// error, cancel, unlink or connection loss.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommand_exitHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.RemoteCommandResultEventArgs(ancestor.Command, ancestor.Error));
    }

    /// <summary>
    /// Fails the command at once: the queued error is taken up by the RemoteCommand handler, which
    /// returns to Idle and reports UnsupportedRemoteCommand.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandUnknown_entryHandler(HsmState state)
    {
        state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.UnsupportedRemoteCommand));
    }
    static EventArgs IsmProxyLinkedOnlineRemoteCommandUnknown_eventHandler(HsmState state, EventArgs args)
    {
        // Returns every event, leaving all decisions to the ancestors.
        return args;
    }

    static void IsmProxyLinkedOnlineRemoteCommandUnknown_exitHandler(HsmState state)
    {
    }

    static void IsmProxyLinkedOnlineRemoteCommandOld_entryHandler(HsmState state)
    {
        // Same pattern as Unknown, with OldRemoteCommand, for offline commands that are not
        // executed.
        state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.OldRemoteCommand));
    }
    static EventArgs IsmProxyLinkedOnlineRemoteCommandOld_eventHandler(HsmState state, EventArgs args)
    {
        return args;
    }

    static void IsmProxyLinkedOnlineRemoteCommandOld_exitHandler(HsmState state)
    {
    }

    /// <summary>
    /// Marks the command in progress and starts TRANSFER_TO_E1, an overall bound covering the
    /// transfer child and the completed-dialog child.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.RemoteCommandInProgressEventArgs(ancestor.Command));
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.TRANSFER_TO_E1);
    }
    /// <summary>
    /// The overall timeout queues ErrorEventArgs(Timeout), which ends the command through the
    /// RemoteCommand handler.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.TRANSFER_TO_E1)
        {
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.Timeout));
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.TRANSFER_TO_E1);
    }

    /// <summary>
    /// Resets both rendezvous flags, pauses the PING cycle for the transfer, shows the downloading
    /// dialog and asks for the file from the cloud.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer_entryHandler(HsmState state)
    {
        (state as HsmStateTransfer).Downloaded = false;
        (state as HsmStateTransfer).Timeout = false;

        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowDownloadingDialogEventArgs(ancestor.Command.Parameters.Name));
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.DownloadFileFromCloudEventArgs(ancestor.Command));
    }
    /// <summary>
    /// The upload to the E1 waits for two events: the cloud download and the DIALOG timer, started
    /// once the dialog is visible. Example: DownloadCompleted first sets Downloaded and sends
    /// nothing; the later DIALOG expiry sets Timeout, sees Downloaded and sends UploadFileToE1. In
    /// the reverse order the download event sends it. E1ProgramSavedEventArgs records success and
    /// WAIT_AFTER_PROGRAM_SAVED delays the move to the completed dialog.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.DownloadCompletedEventArgs)
        {
            (state as HsmStateTransfer).Downloaded = true;
            if ((state as HsmStateTransfer).Timeout)
            {
                (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.UploadFileToE1EventArgs());
            }
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG)
        {
            (state as HsmStateTransfer).Timeout = true;
            if ((state as HsmStateTransfer).Downloaded)
            {
                (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.UploadFileToE1EventArgs());
            }
        }
        else if (args is InstrumentStateMachineEvents.E1ProgramSavedEventArgs)
        {
            // Success is recorded at save time; what follows only delays and shows the completed
            // dialog.
            GetAncestorState<HsmStateOnline>(state).Error = ProxyError.NoError;
            InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.WAIT_AFTER_PROGRAM_SAVED);
        }
        else if (args is InstrumentStateMachineEvents.DialogVisibleEventArg)
        {
            InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG);
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.WAIT_AFTER_PROGRAM_SAVED)
        {
            // Moves within the TransferProgramToE1 subtree, so TRANSFER_TO_E1 keeps running and
            // still bounds the completed-dialog step.
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    /// <summary>
    /// Restores keep-alive: Ponged is set first so the first PING expiry after the transfer sends a
    /// ping instead of raising a PROXY timeout. Also kills the two timers this state may have
    /// started.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1Transfer_exitHandler(HsmState state)
    {
        GetAncestorState<HsmStateProxy>(state).Ponged = true;
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.WAIT_AFTER_PROGRAM_SAVED);
    }

    /// <summary>
    /// Shows the completed dialog; unlike the cloud and delete flows, this entry does not queue
    /// RemoteCommandFinishedEventArgs, so the move to WaitCompletedDialog waits for that event to
    /// arrive as input.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowDownloadCompletedDialogEventArgs(ancestor.Command.Parameters.Name));
    }
    static EventArgs IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.RemoteCommandFinishedEventArgs)
        {
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToE1ShowCompleted_exitHandler(HsmState state)
    {
    }

    /// <summary>
    /// Marks the command in progress, subscribes to asset events for the upload and starts
    /// TRANSFER_TO_CLOUD as the overall bound; the exit handler removes the subscription.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.RemoteCommandInProgressEventArgs(ancestor.Command));
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.SubscribeAssetsEventArgs());
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.TRANSFER_TO_CLOUD);
    }
    static EventArgs IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.TRANSFER_TO_CLOUD)
        {
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.Timeout));
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloud_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.TRANSFER_TO_CLOUD);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.UnsubscribeAssetsEventArgs());
    }

    /// <summary>
    /// Resets the rendezvous flags, pauses PING and first asks for the E1 program list; the upload
    /// dialog is shown only after the list arrives.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer_entryHandler(HsmState state)
    {
        (state as HsmStateTransfer).Downloaded = false;
        (state as HsmStateTransfer).Timeout = false;

        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.GetE1ProgramsListEventArgs());
    }
    /// <summary>
    /// Sequence: the program list shows the uploading dialog; the visible dialog starts the
    /// download from the E1 and the DIALOG timer; DownloadCompleted and the DIALOG expiry meet as
    /// in the E1 transfer, and whichever comes second requests GetUploadInfo; UploadInfo starts the
    /// upload with the local file path; UploadCompleted records success and shows the completed
    /// dialog.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer_eventHandler(HsmState state, EventArgs args)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);

        if (args is InstrumentStateMachineEvents.E1ProgramsListEventArgs)
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowUploadingDialogEventArgs(ancestor.Command.Parameters.Name));
        }
        else if (args is InstrumentStateMachineEvents.DialogVisibleEventArg)
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.DownloadFileFromE1EventArgs(ancestor.Command.Parameters.Type, ancestor.Command.Parameters.Name, ancestor.Command.Parameters.QuickUse));
            InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG);
        }
        else if (args is InstrumentStateMachineEvents.DownloadCompletedEventArgs)
        {
            (state as HsmStateTransfer).Downloaded = true;
            (state as HsmStateTransfer).FilePath = ((InstrumentStateMachineEvents.DownloadCompletedEventArgs)args).FilePath;
            // PING resumes as soon as the E1 side is done; Ponged is set so the first expiry sends
            // a ping.
            GetAncestorState<HsmStateProxy>(state).Ponged = true;
            InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
            if ((state as HsmStateTransfer).Timeout)
            {
                (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.GetUploadInfoEventArgs((state as HsmStateTransfer).FilePath, ancestor.Command.Parameters.Name));
            }
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG)
        {
            (state as HsmStateTransfer).Timeout = true;
            if ((state as HsmStateTransfer).Downloaded)
            {
                (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.GetUploadInfoEventArgs((state as HsmStateTransfer).FilePath, ancestor.Command.Parameters.Name));
            }
        }
        else if (args is InstrumentStateMachineEvents.UploadInfoEventArgs)
        {
            // The upload info gets the local path from this state, is stored as the command's
            // CustomData and is sent with UploadEventArgs.
            UploadInfo uploadInfo = ((InstrumentStateMachineEvents.UploadInfoEventArgs)args).UploadInfo;
            uploadInfo.FilePath = (state as HsmStateTransfer).FilePath;
            ancestor.Command.CustomData = uploadInfo;

            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.UploadEventArgs(uploadInfo));
        }
        else if (args is InstrumentStateMachineEvents.UploadCompletedEventArgs)
        {
            // Success is recorded before the change so the RemoteCommand exit reports NoError once
            // the flow returns to Idle.
            ancestor.Error = ProxyError.NoError;
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    /// <summary>
    /// Also restarts PING on exit, since the state may be left before DownloadCompleted restarted
    /// it.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudTransfer_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG);
        GetAncestorState<HsmStateProxy>(state).Ponged = true;
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
    }

    /// <summary>
    /// Queues RemoteCommandFinishedEventArgs itself, so the flow moves on to WaitCompletedDialog
    /// right after the dialog request.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowUploadCompletedDialogEventArgs(ancestor.Command.Parameters.Name));
        state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.RemoteCommandFinishedEventArgs());
    }
    static EventArgs IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.RemoteCommandFinishedEventArgs)
        {
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandTransferProgramToCloudShowCompleted_exitHandler(HsmState state)
    {
    }

    /// <summary>
    /// Marks the command in progress and starts DELETE as the overall bound for deleting and the
    /// completed dialog.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandDeleteFromE1_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.RemoteCommandInProgressEventArgs(ancestor.Command));
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DELETE);
    }
    /// <summary>
    /// A DELETE expiry queues ErrorEventArgs(Timeout), ending the command through the RemoteCommand
    /// handler.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandDeleteFromE1_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DELETE)
        {
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.Timeout));
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandDeleteFromE1_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DELETE);
    }

    /// <summary>
    /// Pauses PING, shows the delete dialog and starts DIALOG; the delete request itself waits for
    /// DIALOG to expire.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowDeleteDialogEventArgs(ancestor.Command.Parameters.Name));
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG);
    }
    /// <summary>
    /// The DIALOG expiry sends the delete request; E1ProgramDeletedEventArgs records success and
    /// shows the completed dialog.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete_eventHandler(HsmState state, EventArgs args)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);

        if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG)
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.DeleteFileInE1EventArgs(ancestor.Command.Parameters.Name));
        }
        else if (args is InstrumentStateMachineEvents.E1ProgramDeletedEventArgs)
        {
            ancestor.Error = ProxyError.NoError;
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    /// <summary>
    /// Restores PING with Ponged set and kills DIALOG, covering exits before the timer expired.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandDeleteFromE1Delete_exitHandler(HsmState state)
    {
        GetAncestorState<HsmStateProxy>(state).Ponged = true;
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG);
    }

    /// <summary>
    /// Like the cloud flow, queues RemoteCommandFinishedEventArgs itself so WaitCompletedDialog
    /// follows immediately.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowDeleteCompletedDialogEventArgs(ancestor.Command.Parameters.Name));
        state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.RemoteCommandFinishedEventArgs());
    }
    static EventArgs IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.RemoteCommandFinishedEventArgs)
        {
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandDeleteFromE1ShowCompleted_exitHandler(HsmState state)
    {
    }

    /// <summary>
    /// Requests the program list with LIST_PROGRAMS as the bound and pauses PING; no in-progress
    /// notice or dialog is sent for this command.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandList_entryHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.GetE1ProgramsListEventArgs());
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.LIST_PROGRAMS);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
    }
    /// <summary>
    /// The list reply itself is the success signal; the move to Idle triggers the RemoteCommand
    /// exit that reports NoError.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandList_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.LIST_PROGRAMS)
        {
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.Timeout));
        }
        else if (args is InstrumentStateMachineEvents.E1ProgramsListEventArgs)
        {
            GetAncestorState<HsmStateOnline>(state).Error = ProxyError.NoError;
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineIdle, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    /// <summary>
    /// Restores PING with Ponged set, then kills LIST_PROGRAMS, which may still be running if the
    /// state is left by an error.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandList_exitHandler(HsmState state)
    {
        GetAncestorState<HsmStateProxy>(state).Ponged = true;
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.LIST_PROGRAMS);
    }

    /// <summary>
    /// Marks the command in progress, shows the unlink dialog for the principal id in the
    /// parameters and bounds the whole unlink with UNLINK.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandUnlinkUser_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.RemoteCommandInProgressEventArgs(ancestor.Command));
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowUnlinkDialogEventArgs(ancestor.Command.Parameters.PrincipalId));
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.UNLINK);
    }
    /// <summary>
    /// The unlink request is sent only after the dialog is visible. On E1UserUnlinkedEventArgs the
    /// target decides the next state: if the removed principal is the current user, the machine
    /// leaves the linked subtree for IsmProxyUnlinked; otherwise it returns to Idle. Example:
    /// current user P1 with parameter P1 gives IsmProxyUnlinked; parameter P2 gives Idle.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandUnlinkUser_eventHandler(HsmState state, EventArgs args)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);

        if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.UNLINK)
        {
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.Timeout));
        }
        else if (args is InstrumentStateMachineEvents.DialogVisibleEventArg)
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.UnlinkUserEventArgs(ancestor.Command.Parameters.PrincipalId));
        }
        else if (args is InstrumentStateMachineEvents.E1UserUnlinkedEventArgs)
        {
            ancestor.Error = ProxyError.NoError;
            if (ancestor.Command.CurrentUserPrincipalId == ancestor.Command.Parameters.PrincipalId)
            {
                // Changing to IsmProxyUnlinked leaves the command, online and linked states, so
                // the result is reported, both command subscriptions end and device-status polling
                // stops.
                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyUnlinked, true);
            }
            else
            {
                state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineIdle, true);
            }
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandUnlinkUser_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.UNLINK);
    }

    /// <summary>
    /// Sends the new serial number from the command parameters with SERIAL as the bound; no
    /// in-progress notice is sent for this command.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.UpdateSerialNumberEventArgs(ancestor.Command.Parameters.SerialNumber));
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.SERIAL);
    }
    /// <summary>
    /// Success returns to Idle; the machine's Name, taken from metadata, is not changed here.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.SerialNumberUpdatedEventArgs)
        {
            GetAncestorState<HsmStateOnline>(state).Error = ProxyError.NoError;
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineIdle, true);
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.SERIAL)
        {
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.Timeout));
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandUpdateSerialNumber_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.SERIAL);
    }

    /// <summary>
    /// Repeats the RemoteCommand entry reset for the upgrade subtree.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgrade_entryHandler(HsmState state)
    {
        GetAncestorState<HsmStateOnline>(state).Error = ProxyError.UnknownError;
    }
    /// <summary>
    /// Handles errors for the whole upgrade: an ErrorEventArgs stores the error, shows the failure
    /// dialog and returns to Idle, while a cancel returns to Idle without the dialog. Timeouts in
    /// programming and reboot reach this path as queued ErrorEventArgs.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandFwUpgrade_stateHandler(HsmState state, EventArgs args)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);

        if (args is InstrumentStateMachineEvents.ErrorEventArgs)
        {
            ancestor.Error = ((InstrumentStateMachineEvents.ErrorEventArgs)args).Error;
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowFwUpgradeFailureDialogEventArgs(ancestor.Command));
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineIdle, false);
        }
        else if (args is InstrumentStateMachineEvents.E1CancelEventArgs)
        {
            ancestor.Error = ProxyError.CancelledByTheUser;
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineIdle, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    /// <summary>
    /// Resumes PING with Ponged set, since programming and reboot kill the PING timer.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgrade_exitHandler(HsmState state)
    {
        GetAncestorState<HsmStateProxy>(state).Ponged = true;
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
    }

    /// <summary>
    /// Shows the upgrade dialog for the command; no timer bounds this step.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);

        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowFwUpgradeDialogEventArgs(ancestor.Command));
    }
    /// <summary>
    /// Waits until the dialog is visible, then moves on to fetch the package.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog_stateHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.DialogVisibleEventArg)
        {
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgradeStartDialog_exitHandler(HsmState state)
    {
    }

    /// <summary>
    /// Requests the firmware package for the command; no timer bounds this step, so a failure has
    /// to arrive as an ErrorEventArgs.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);

        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.GetFwPackageEventArgs(ancestor.Command));
    }
    /// <summary>
    /// GotFwPackageEventArgs is the only event acted on here.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage_stateHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.GotFwPackageEventArgs)
        {
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgradePackage_exitHandler(HsmState state)
    {
    }

    /// <summary>
    /// Starts programming and bounds it with PROGRAMMING; an expiry queues ErrorEventArgs(Timeout),
    /// which the FwUpgrade handler turns into the failure dialog.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);

        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.StartProgrammingEventArgs(ancestor.Command));
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PROGRAMMING);
    }
    /// <summary>
    /// PING expiries are consumed and PING is killed, so the keep-alive cannot raise a PROXY
    /// timeout while the device is being programmed; PROGRAMMING is the only bound here.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming_stateHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.E1ProgrammingCompletedEventArgs)
        {
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot, false);
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING)
        {
            InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PROGRAMMING)
        {
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.Timeout));
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgradeProgramming_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PROGRAMMING);
    }

    /// <summary>
    /// Shows the reboot dialog and starts DIALOG, so the reboot is requested even if the user never
    /// closes the dialog.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot_entryHandler(HsmState state)
    {
        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowRebootDialogEventArgs());
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG);
    }
    /// <summary>
    /// Reboot sequence: the reboot request is sent when the dialog closes or DIALOG expires;
    /// RebootingEventArgs starts RECONNECT_WARNING and RECONNECT_FAILURE; the warning shows a
    /// notification and the failure queues FailedToReconnect; DeviceReconnectedEventArgs kills both
    /// and reports completion; OpenedEventArgs moves to verification.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot_stateHandler(HsmState state, EventArgs args)
    {
        // Consumed with no action; returning null keeps the expected device loss from being marked
        // as ConnectionLost by the RemoteCommand handler or sending IsmDetected to IsmLoose.
        if (args is InstrumentStateMachineEvents.DeviceLostEventArgs)
        {
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING)
        {
            // PING is killed again here because the Programming exit runs no restart, and an
            // expiry should not turn the reboot into a PROXY timeout.
            InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
        }
        else if (args is InstrumentStateMachineEvents.E1DialogClosedEventArgs ||
                (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG))
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.RebootEventArgs());
        }
        else if (args is InstrumentStateMachineEvents.RebootingEventArgs)
        {
            InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.RECONNECT_WARNING);
            InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.RECONNECT_FAILURE);
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.RECONNECT_WARNING)
        {
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.ShowReconnectErrorNotification());
        }
        else if (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.RECONNECT_FAILURE)
        {
            // A failed reconnect ends the upgrade through the FwUpgrade error path, which shows
            // the failure dialog.
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.ErrorEventArgs(ProxyError.FailedToReconnect));
        }
        else if (args is InstrumentStateMachineEvents.DeviceReconnectedEventArgs)
        {
            InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.RECONNECT_WARNING);
            InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.RECONNECT_FAILURE);
            (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.RebootCompletedEventArgs());
        }
        else if (args is InstrumentStateMachineEvents.OpenedEventArgs)
        {
            // OpenedEventArgs after the reboot means the device is usable again, so verification
            // starts.
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    /// <summary>
    /// Kills every timer the reboot may have started, then restores PING with Ponged set so the
    /// first expiry sends a ping.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgradeReboot_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.RECONNECT_WARNING);
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.RECONNECT_FAILURE);
        GetAncestorState<HsmStateProxy>(state).Ponged = true;
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.PING);
    }

    /// <summary>
    /// Asks for the upgrade to be verified; no timer bounds this step.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify_entryHandler(HsmState state)
    {
        HsmStateOnline ancestor = GetAncestorState<HsmStateOnline>(state);

        (state.Machine as InstrumentStateMachine).StateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new InstrumentStateMachineEvents.VerifyUpgradeEventArgs(ancestor.Command));
    }
    /// <summary>
    /// Verification success records NoError and returns to Idle, where the RemoteCommand exit
    /// reports the result.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify_stateHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.UpgradeVerifiedEventArgs)
        {
            GetAncestorState<HsmStateOnline>(state).Error = ProxyError.NoError;
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineIdle, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    static void IsmProxyLinkedOnlineRemoteCommandFwUpgradeVerify_exitHandler(HsmState state)
    {
    }

    /// <summary>
    /// DIALOG bounds how long the completed dialog stays before the machine returns to Idle.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog_entryHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.StartTimeout((state.Machine as InstrumentStateMachine).StateMachineEvents, state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG);
    }
    /// <summary>
    /// Either the dialog closing or the DIALOG expiry queues WaitFinishedEventArgs, and the move to
    /// Idle happens on that queued event, so both triggers share one transition.
    /// </summary>
    static EventArgs IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog_eventHandler(HsmState state, EventArgs args)
    {
        if (args is InstrumentStateMachineEvents.E1DialogClosedEventArgs ||
        (args is InstrumentStateMachineEvents.TimeoutEventArgs && ((InstrumentStateMachineEvents.TimeoutEventArgs)args).Id == InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG))
        {
            state.Machine.Sm_QueueEvent(new InstrumentStateMachineEvents.WaitFinishedEventArgs());
        }
        else if (args is InstrumentStateMachineEvents.WaitFinishedEventArgs)
        {
            state.Machine.Sm_ChangeState((state.Machine as InstrumentStateMachine).IsmProxyLinkedOnlineIdle, false);
        }
        else
        {
            return args;
        }

        return null;
    }
    /// <summary>
    /// Kills DIALOG in case the dialog was closed before it expired.
    /// </summary>
    static void IsmProxyLinkedOnlineRemoteCommandWaitCompletedDialog_exitHandler(HsmState state)
    {
        InstrumentStateMachineEvents.TimeoutEventArgs.KillTimeout(state, InstrumentStateMachineEvents.TimeoutEventArgs.TimeoutId.DIALOG);
    }
#endregion
    /// <summary>
    /// Static, so one lock is shared by every InstrumentStateMachine: dispatches for different
    /// instruments never run at the same time, and Start in a constructor waits for any dispatch in
    /// progress.
    /// </summary>
    private static object _stateMachineInputLock = new object();

    /// <summary>
    /// Walks up from the parent of state, never testing state itself, and returns the nearest
    /// ancestor of type T, or null at the root. Example: from IsmProxyLinkedOnlineIdle with T =
    /// HsmStateProxy it passes IsmProxyLinkedOnline, IsmProxyLinked and IsmProxyDeviceConnection
    /// and returns IsmProxy. Callers use the result without a null check, so T must be an actual
    /// ancestor type of the calling state.
    /// </summary>
    private static T GetAncestorState<T>(HsmState state) where T : HsmState
    {
        while (state.Parent != null)
        {
            if (state.Parent is T)
            {
                return state.Parent as T;
            }

            state = state.Parent;
        }

        return null;
    }

    /// <summary>
    /// Single entry for events from the connection; Sm_DispatchMsg runs under the shared lock, and
    /// the handlers it reaches raise StateMachineEvents while the lock is held. A C# lock is
    /// re-entrant, so if the connection raises its event synchronously from inside a handler, the
    /// nested dispatch runs on the same thread within the current one.
    /// </summary>
    private void OnStateMachineDispatcher(object sender, EventArgs e)
    {
        lock (_stateMachineInputLock)
        {
            Sm_DispatchMsg(e);
        }
    }
}
}
