/*
 * Defines the argument types that the instrument state machine and its handlers pass to each
 * other, plus a static timeout service built on System.Threading.Timer. Nearly every type is
 * either an empty marker, where the type alone is the message, or a holder whose values are fixed
 * by its constructor behind private setters. The status, ping and timeout types instead expose
 * public setters. TimeoutEventArgs.StartTimeout arms a one-shot timer per state machine and
 * timeout id, kept in a static list guarded by a static lock, and when that timer fires it raises
 * the caller's handler with a new TimeoutEventArgs naming the id. KillTimeout disposes a pending
 * timer for the same pair, and InstrumentUserSlot is a separate mutable record.
 */
using System;
using System.Collections.Generic;
using Brimerel.E1.CloudWrapper;

namespace Brimerel.E1.TrayApplication
{
    /// <summary>
    /// Holds no members of its own and only groups the nested argument types, which callers name as
    /// InstrumentStateMachineEvents.OpenEventArgs and so on. The empty classes carry no data, so a
    /// handler tells them apart only by testing the runtime type of the EventArgs it receives.
    /// </summary>
    public class InstrumentStateMachineEvents
    {
        #region intrument machine events

        public class OpenEventArgs : EventArgs
        {
        }

        public class OpenedEventArgs : EventArgs
        {
        }

        /// <summary>
        /// The flag is fixed when the object is built, and the private setter keeps handlers from
        /// changing it once the event is raised.
        /// </summary>
        public class ShowConnectedNotificationEventArgs : EventArgs
        {
            public ShowConnectedNotificationEventArgs(bool isNewDevice)
            {
                IsNewDevice = isNewDevice;
            }

            public bool IsNewDevice
            {
                get;
                private set;
            }
        }

        public class ShowDisconnectedNotificationEventArgs : EventArgs
        {
        }

        public class InitializeEventArgs : EventArgs
        {
        }

        public class InitializationErrorEventArgs : EventArgs
        {
        }

        public class CloudInitializeEventArgs : EventArgs
        {
        }

        public class InitializedEventArgs : EventArgs
        {
        }

        /// <summary>
        /// Pairs a ProxyError from the cloud wrapper with an untyped payload. Because Data is
        /// object and may be null, a handler has to test its runtime type before casting it.
        /// </summary>
        public class LinkingErrorEventArgs : EventArgs
        {
            /// <summary>
            /// Data is optional extra context and defaults to null.
            /// </summary>
            public LinkingErrorEventArgs(ProxyError error, object data = null)
            {
                Error = error;
                Data = data;
            }

            public ProxyError Error
            {
                get;
                private set;
            }

            public object Data
            {
                get;
                private set;
            }
        }

        public class ShowConnectionErrorEventArgs : EventArgs
        {
        }

        /// <summary>
        /// LinkedUser is stored as given with no null or empty check, so a handler that formats it
        /// for display must cope with either.
        /// </summary>
        public class ShowAnotherUserAlreadyPairedErrorEventArgs : EventArgs
        {
            public ShowAnotherUserAlreadyPairedErrorEventArgs(string linkedUser)
            {
                LinkedUser = linkedUser;
            }

            public string LinkedUser
            {
                get;
                private set;
            }
        }

        public class SignInEventArgs : EventArgs
        {
        }

        public class SignOutEventArgs : EventArgs
        {
        }

        public class GetMetadataEventArgs : EventArgs
        {
        }

        public class GetLinkCodeEventArgs : EventArgs
        {
        }

        public class UnsubscribeLinkCodeEventArgs : EventArgs
        {
        }

        /// <summary>
        /// LinkCodeEventArgs, InitLinkUserEventArgs and UnsubscribeLinkUserEventArgs each hold a
        /// single link code string set by the constructor. They differ only in type, so the type is
        /// what tells a handler which step the code belongs to.
        /// </summary>
        public class LinkCodeEventArgs : EventArgs
        {
            public LinkCodeEventArgs(string linkcode)
            {
                Linkcode = linkcode;
            }

            public string Linkcode
            {
                get;
                private set;
            }
        }

        public class InitLinkUserEventArgs : EventArgs
        {
            public InitLinkUserEventArgs(string linkcode)
            {
                Linkcode = linkcode;
            }

            public string Linkcode
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Carries a principal id, a private key and a certificate together. Nothing here checks
        /// the arrays for null or for length.
        /// </summary>
        public class LinkUserEventArgs : EventArgs
        {
            /// <summary>
            /// The key and certificate arrays are stored as given. Changes the caller makes to them
            /// later are visible through these properties.
            /// </summary>
            public LinkUserEventArgs(string principalId, byte[] privateKey, byte[] certificate)
            {
                PrincipalId = principalId;
                PrivateKey = privateKey;
                Certificate = certificate;
            }

            public string PrincipalId
            {
                get;
                private set;
            }

            public byte[] PrivateKey
            {
                get;
                private set;
            }

            public byte[] Certificate
            {
                get;
                private set;
            }
        }

        public class UnsubscribeLinkUserEventArgs : EventArgs
        {
            public UnsubscribeLinkUserEventArgs(string linkcode)
            {
                Linkcode = linkcode;
            }

            public string Linkcode
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Holds the same principal id, key and certificate as LinkUserEventArgs, plus the link
        /// code. The arrays are kept by reference here too, so one built from a LinkUserEventArgs
        /// would share the same byte arrays with it.
        /// </summary>
        public class SaveUserEventArgs : EventArgs
        {
            public SaveUserEventArgs(string linkCode, string principalId, byte[] privateKey, byte[] certificate)
            {
                LinkCode = linkCode;
                PrincipalId = principalId;
                PrivateKey = privateKey;
                Certificate = certificate;
            }

            public string LinkCode
            {
                get;
                private set;
            }

            public string PrincipalId
            {
                get;
                private set;
            }

            public byte[] PrivateKey
            {
                get;
                private set;
            }

            public byte[] Certificate
            {
                get;
                private set;
            }
        }

        public class UserSavedEventArgs : EventArgs
        {
        }

        public class LinkedEventArgs : EventArgs
        {
        }

        /// <summary>
        /// The ProxyError result travels with the link code it answers, so a handler can match the
        /// acknowledgement against the code it expects.
        /// </summary>
        public class LinkUserAckEventArgs : EventArgs
        {
            public LinkUserAckEventArgs(string linkCode, ProxyError result)
            {
                LinkCode = linkCode;
                Result = result;
            }

            public string LinkCode
            {
                get;
                private set;
            }

            public ProxyError Result
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Unlike most types here, Online has a public setter, so a handler can overwrite it, and
        /// any handler run later with the same instance sees the new value. OnlineStatusEventArgs,
        /// DeviceStatusEventArgs and CloudStatusEventArgs share this shape.
        /// </summary>
        public class SetGetDeviceStatusEventArgs : EventArgs
        {
            public SetGetDeviceStatusEventArgs(bool online)
            {
                Online = online;
            }

            public bool Online
            {
                get;
                set;
            }
        }

        public class OnlineStatusEventArgs : EventArgs
        {
            public OnlineStatusEventArgs(bool online)
            {
                Online = online;
            }

            public bool Online
            {
                get;
                set;
            }
        }

        public class DeviceStatusEventArgs : EventArgs
        {
            public DeviceStatusEventArgs(bool online)
            {
                Online = online;
            }

            public bool Online
            {
                get;
                set;
            }
        }

        public class SubscribeOfflineRemoteCommandsEventArgs : EventArgs
        {
        }

        public class UnsubscribeOfflineRemoteCommandsEventArgs : EventArgs
        {
        }

        public class OfflineRemoteCommandsHandledEventArgs : EventArgs
        {
        }

        public class SubscribeRemoteCommandsEventArgs : EventArgs
        {
        }

        public class UnsubscribeRemoteCommandsEventArgs : EventArgs
        {
        }

        public class SubscribeAssetsEventArgs : EventArgs
        {
        }

        public class UnsubscribeAssetsEventArgs : EventArgs
        {
        }

        public class GetCloudStatusEventArgs : EventArgs
        {
        }

        public class CloudStatusEventArgs : EventArgs
        {
            public CloudStatusEventArgs(bool online)
            {
                Online = online;
            }

            public bool Online
            {
                get;
                set;
            }
        }

        /// <summary>
        /// HasDeviceId is passed in separately and is not derived from SerialNumber, so a serial
        /// number can be present while the flag is false, and the reverse. The constructor assigns
        /// in the opposite order to its parameters, which has no effect because the two setters are
        /// independent.
        /// </summary>
        public class MetadataEventArgs : EventArgs
        {
            public MetadataEventArgs(string serialNumber, bool hasDeviceId)
            {
                HasDeviceId = hasDeviceId;
                SerialNumber = serialNumber;
            }

            public bool HasDeviceId
            {
                get;
                private set;
            }

            public string SerialNumber
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Only a flag is carried here. The principal id itself is not part of this event.
        /// </summary>
        public class CloudInitializedEventArgs : EventArgs
        {
            public CloudInitializedEventArgs(bool hasPrincipalId)
            {
                HasPrincipalId = hasPrincipalId;
            }

            public bool HasPrincipalId
            {
                get;
                private set;
            }
        }

        public class RemoteCommandEventArgs : EventArgs
        {
            /// <summary>
            /// The argument order differs from the property assignment order: the principal id
            /// comes before the serial number.
            /// </summary>
            public RemoteCommandEventArgs(Brimerel.E1.CloudWrapper.Command command, string currentUserPrincipalId, string serialNumber, bool isOffline)
            {
                // Each parameter goes to the property of the matching name, so the differing order
                // does not swap the principal id and the serial number.
                RemoteCommand = command;
                SerialNumber = serialNumber;
                IsOffline = isOffline;
                CurrentUserPrincipalId = currentUserPrincipalId;
            }

            public Brimerel.E1.CloudWrapper.Command RemoteCommand
            {
                get;
                private set;
            }

            public string SerialNumber
            {
                get;
                private set;
            }

            public bool IsOffline
            {
                get;
                private set;
            }

            public string CurrentUserPrincipalId
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Like the download, firmware and verify types further down, this wraps one CloudWrapper
        /// Command set at construction and exposes it through a private setter.
        /// </summary>
        public class RemoteCommandInProgressEventArgs : EventArgs
        {
            public RemoteCommandInProgressEventArgs(Brimerel.E1.CloudWrapper.Command command)
            {
                Command = command;
            }

            public Brimerel.E1.CloudWrapper.Command Command
            {
                get;
                private set;
            }
        }

        public class RemoteCommandResultEventArgs : EventArgs
        {
            /// <summary>
            /// Error is null when the caller reports no error. Its type is left open to the
            /// handler.
            /// </summary>
            public RemoteCommandResultEventArgs(Brimerel.E1.CloudWrapper.Command command, object error)
            {
                Command = command;
                Error = error;
            }

            public Brimerel.E1.CloudWrapper.Command Command
            {
                get;
                private set;
            }

            public object Error
            {
                get;
                private set;
            }
        }

        public class RemoteCommandFinishedEventArgs : EventArgs
        {
        }

        public class WaitFinishedEventArgs : EventArgs
        {
        }

        public class ClearDialogEventArgs : EventArgs
        {
            /// <summary>
            /// Delay in milliseconds before the dialog is cleared. The default is 2000.
            /// </summary>
            public ClearDialogEventArgs(int delay = 2000)
            {
                // The value is stored without a range check, so a delay of zero or a negative
                // delay is kept as given.
                Delay = delay;
            }

            public int Delay
            {
                get;
                private set;
            }
        }

        public class DownloadFileFromCloudEventArgs : EventArgs
        {
            public DownloadFileFromCloudEventArgs(Brimerel.E1.CloudWrapper.Command command)
            {
                Command = command;
            }

            public Brimerel.E1.CloudWrapper.Command Command
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// ShowDownloadingDialogEventArgs, ShowDownloadCompletedDialogEventArgs,
        /// ShowUploadingDialogEventArgs, ShowUploadCompletedDialogEventArgs and the three delete
        /// types each carry one program name, stored without validation. Only the type tells which
        /// dialog or action the name is for.
        /// </summary>
        public class ShowDownloadingDialogEventArgs : EventArgs
        {
            public ShowDownloadingDialogEventArgs(string programName)
            {
                ProgramName = programName;
            }

            public string ProgramName
            {
                get;
                private set;
            }
        }

        public class ShowDownloadCompletedDialogEventArgs : EventArgs
        {
            public ShowDownloadCompletedDialogEventArgs(string programName)
            {
                ProgramName = programName;
            }

            public string ProgramName
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// FilePath is kept as a plain string. Nothing here checks that the file exists or that the
        /// path is absolute.
        /// </summary>
        public class DownloadCompletedEventArgs : EventArgs
        {
            public DownloadCompletedEventArgs(string filePath)
            {
                FilePath = filePath;
            }

            public string FilePath
            {
                get;
                private set;
            }
        }

        public class UploadFileToE1EventArgs : EventArgs
        {
        }

        public class ShowUploadingDialogEventArgs : EventArgs
        {
            public ShowUploadingDialogEventArgs(string programName)
            {
                ProgramName = programName;
            }

            public string ProgramName
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// All three values are strings taken as given. QuickUse is text here rather than a flag,
        /// so any parsing of it falls to the handler.
        /// </summary>
        public class DownloadFileFromE1EventArgs : EventArgs
        {
            public DownloadFileFromE1EventArgs(string type, string name, string quickUse)
            {
                Type = type;
                Name = name;
                QuickUse = quickUse;
            }

            public string Type
            {
                get;
                private set;
            }

            public string Name
            {
                get;
                private set;
            }

            public string QuickUse
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Holds a local file path and a program name. UploadInfoEventArgs and UploadEventArgs
        /// below both wrap a CloudWrapper UploadInfo, so the same UploadInfo value can be passed
        /// from one to the other.
        /// </summary>
        public class GetUploadInfoEventArgs : EventArgs
        {
            public GetUploadInfoEventArgs(string filePath, string programName)
            {
                FilePath = filePath;
                ProgramName = programName;
            }

            public string FilePath
            {
                get;
                private set;
            }

            public string ProgramName
            {
                get;
                private set;
            }
        }

        public class UploadInfoEventArgs : EventArgs
        {
            public UploadInfoEventArgs(Brimerel.E1.CloudWrapper.UploadInfo uploadInfo)
            {
                UploadInfo = uploadInfo;
            }

            public Brimerel.E1.CloudWrapper.UploadInfo UploadInfo
            {
                get;
                private set;
            }
        }

        public class UploadEventArgs : EventArgs
        {
            public UploadEventArgs(Brimerel.E1.CloudWrapper.UploadInfo uploadInfo)
            {
                UploadInfo = uploadInfo;
            }

            public Brimerel.E1.CloudWrapper.UploadInfo UploadInfo
            {
                get;
                private set;
            }
        }

        public class UploadCompletedEventArgs : EventArgs
        {
        }

        public class ShowUploadCompletedDialogEventArgs : EventArgs
        {
            public ShowUploadCompletedDialogEventArgs(string programName)
            {
                ProgramName = programName;
            }

            public string ProgramName
            {
                get;
                private set;
            }
        }

        public class ShowDeleteDialogEventArgs : EventArgs
        {
            public ShowDeleteDialogEventArgs(string programName)
            {
                ProgramName = programName;
            }

            public string ProgramName
            {
                get;
                private set;
            }
        }

        public class DeleteFileInE1EventArgs : EventArgs
        {
            public DeleteFileInE1EventArgs(string programName)
            {
                ProgramName = programName;
            }

            public string ProgramName
            {
                get;
                private set;
            }
        }

        public class ShowDeleteCompletedDialogEventArgs : EventArgs
        {
            public ShowDeleteCompletedDialogEventArgs(string programName)
            {
                ProgramName = programName;
            }

            public string ProgramName
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// ShowUnlinkDialogEventArgs and UnlinkUserEventArgs both carry only a principal id, so the
        /// id shown in the dialog can be passed unchanged to the unlink step.
        /// </summary>
        public class ShowUnlinkDialogEventArgs : EventArgs
        {
            public ShowUnlinkDialogEventArgs(string principalId)
            {
                PrincipalId = principalId;
            }

            public string PrincipalId
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// IsError defaults to false, so new DialogVisibleEventArg() reports a normal dialog. Only
        /// an explicit true marks an error dialog.
        /// </summary>
        public class DialogVisibleEventArg : EventArgs
        {
            public DialogVisibleEventArg(bool isError = false)
            {
                IsError = isError;
            }

            public bool IsError
            {
                get;
                private set;
            }
        }

        public class UnlinkUserEventArgs : EventArgs
        {
            public UnlinkUserEventArgs(string principalId)
            {
                PrincipalId = principalId;
            }

            public string PrincipalId
            {
                get;
                private set;
            }
        }

        public class GetE1ProgramsListEventArgs : EventArgs
        {
        }

        /// <summary>
        /// E1DialogOpenedEventArgs, E1BusyEventArgs, E1CancelEventArgs, E1OkEventArgs and
        /// E1DialogClosedEventArgs each hold one integer dialog id. Nothing limits its range, and
        /// only the type says what happened to that dialog.
        /// </summary>
        public class E1DialogOpenedEventArgs : EventArgs
        {
            public E1DialogOpenedEventArgs(int dialogId)
            {
                DialogId = dialogId;
            }

            public int DialogId
            {
                get;
                private set;
            }
        }

        public class E1BusyEventArgs : EventArgs
        {
            public E1BusyEventArgs(int dialogId)
            {
                DialogId = dialogId;
            }

            public int DialogId
            {
                get;
                private set;
            }
        }

        public class E1CancelEventArgs : EventArgs
        {
            public E1CancelEventArgs(int dialogId)
            {
                DialogId = dialogId;
            }

            public int DialogId
            {
                get;
                private set;
            }
        }

        public class E1OkEventArgs : EventArgs
        {
            public E1OkEventArgs(int dialogId)
            {
                DialogId = dialogId;
            }

            public int DialogId
            {
                get;
                private set;
            }
        }

        public class E1DialogClosedEventArgs : EventArgs
        {
            public E1DialogClosedEventArgs(int dialogId)
            {
                DialogId = dialogId;
            }

            public int DialogId
            {
                get;
                private set;
            }
        }

        public class E1ProgramSavedEventArgs : EventArgs
        {
        }

        public class E1ProgramDeletedEventArgs : EventArgs
        {
        }

        public class E1UserUnlinkedEventArgs : EventArgs
        {
        }

        public class E1ProgramsListEventArgs : EventArgs
        {
        }

        /// <summary>
        /// ShowFwUpgradeDialogEventArgs, ShowFwUpgradeFailureDialogEventArgs,
        /// StartProgrammingEventArgs, GetFwPackageEventArgs and VerifyUpgradeEventArgs each carry
        /// one Command, so the same command can be handed on to each of the steps these types stand
        /// for.
        /// </summary>
        public class ShowFwUpgradeDialogEventArgs : EventArgs
        {
            public ShowFwUpgradeDialogEventArgs(Brimerel.E1.CloudWrapper.Command command)
            {
                Command = command;
            }

            public Brimerel.E1.CloudWrapper.Command Command
            {
                get;
                private set;
            }
        }

        public class ShowFwUpgradeFailureDialogEventArgs : EventArgs
        {
            public ShowFwUpgradeFailureDialogEventArgs(Brimerel.E1.CloudWrapper.Command command)
            {
                Command = command;
            }

            public Brimerel.E1.CloudWrapper.Command Command
            {
                get;
                private set;
            }
        }

        public class StartProgrammingEventArgs : EventArgs
        {
            public StartProgrammingEventArgs(Brimerel.E1.CloudWrapper.Command command)
            {
                Command = command;
            }

            public Brimerel.E1.CloudWrapper.Command Command
            {
                get;
                private set;
            }
        }

        public class GetFwPackageEventArgs : EventArgs
        {
            public GetFwPackageEventArgs(Brimerel.E1.CloudWrapper.Command command)
            {
                Command = command;
            }

            public Brimerel.E1.CloudWrapper.Command Command
            {
                get;
                private set;
            }
        }

        public class GotFwPackageEventArgs : EventArgs
        {
        }

        public class E1ProgrammingCompletedEventArgs : EventArgs
        {
        }

        public class ShowRebootDialogEventArgs : EventArgs
        {
        }

        public class RebootEventArgs : EventArgs
        {
        }

        /// <summary>
        /// Named without the EventArgs suffix but derived from EventArgs like the rest, so it is
        /// raised and type-tested in the same way.
        /// </summary>
        public class ShowReconnectErrorNotification : EventArgs
        {
        }

        public class RebootingEventArgs : EventArgs
        {
        }

        public class RebootCompletedEventArgs : EventArgs
        {
        }

        public class VerifyUpgradeEventArgs : EventArgs
        {
            public VerifyUpgradeEventArgs(Brimerel.E1.CloudWrapper.Command command)
            {
                Command = command;
            }

            public Brimerel.E1.CloudWrapper.Command Command
            {
                get;
                private set;
            }
        }

        public class UpgradeVerifiedEventArgs : EventArgs
        {
        }

        public class UpdateSerialNumberEventArgs : EventArgs
        {
            public UpdateSerialNumberEventArgs(string serialNumber)
            {
                SerialNumber = serialNumber;
            }

            public string SerialNumber
            {
                get;
                private set;
            }
        }

        public class SerialNumberUpdatedEventArgs : EventArgs
        {
        }

        /// <summary>
        /// Error is object, so any value, including null, can be raised, and the handler decides
        /// how to read it.
        /// </summary>
        public class ErrorEventArgs : EventArgs
        {
            public ErrorEventArgs(object error)
            {
                Error = error;
            }

            public object Error
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Type selects whether the proxy or the cloud is pinged.
        /// </summary>
        public class PingEventArgs : EventArgs
        {
            /// <summary>
            /// PROXY and CLOUD are the only two targets. The enum is nested, so callers write
            /// PingEventArgs.PingType.PROXY.
            /// </summary>
            public enum PingType
            {
                PROXY,
                CLOUD
            };

            public PingEventArgs(PingType type)
            {
                Type = type;
            }

            /// <summary>
            /// Public setter, so a handler can change the target on an instance it receives.
            /// </summary>
            public PingType Type
            {
                get;
                set;
            }
        }

        public class PongEventArgs : EventArgs
        {
        }

        /// <summary>
        /// DeviceDisconnectedEventArgs through DeviceDetectedEventArgs are empty markers. None of
        /// them carries data, so any detail about the device has to reach the handler some other
        /// way.
        /// </summary>
        public class DeviceDisconnectedEventArgs : EventArgs
        {
        }

        public class DeviceReconnectedEventArgs : EventArgs
        {
        }

        public class DeviceLostEventArgs : EventArgs
        {
        }

        public class LooseEventArgs : EventArgs
        {
        }

        public class DeviceDetectedEventArgs : EventArgs
        {
        }

        #region e1 connection events
        /// <summary>
        /// Raised when a step of the connection workflow did not finish in time. Id tells the
        /// handler which step expired.
        /// </summary>
        public class TimeoutEventArgs : EventArgs
        {
            /// <summary>
            /// Each id names one timer slot per state machine. GetTimeoutValue gives its duration,
            /// and StartTimeout and KillTimeout use the id as the dictionary key, so two steps that
            /// share an id would restart or cancel each other's timer.
            /// </summary>
            public enum TimeoutId
            {
                OPEN,
                CONNECT,
                PING,
                PROXY,
                METADATA,
                INITIALIZE,
                CLOUD_INITIALIZE,
                LINKCODE,
                LINKUSER,
                CLOUD_STATUS,
                DIALOG,  
                TRANSFER_TO_E1,
                TRANSFER_TO_CLOUD,
                LIST_PROGRAMS,
                DELETE,
                UNLINK,
                PROGRAMMING,
                RECONNECT_WARNING,
                RECONNECT_FAILURE,
                SERIAL,
                OFFLINE_CMDS,
                CLEAR_DIALOG,
                WAIT_AFTER_PROGRAM_SAVED
            };

            public TimeoutEventArgs(TimeoutId timeoutId)
            {
                Id = timeoutId;
            }

            /// <summary>
            /// Settable, but StartTimeout builds a fresh instance for every firing, so a handler
            /// that changes Id does not affect any running timer.
            /// </summary>
            public TimeoutId Id
            {
                get;
                set;
            }

            /// <summary>
            /// Milliseconds per timeout id. Ids without a case, such as PROXY, fall back to the
            /// 1000 ms default.
            /// </summary>
            public static int GetTimeoutValue(TimeoutEventArgs.TimeoutId timeoutId)
            {
                // Default used for any id not listed below.
                int ret = 1000;

                // Maps each listed id to its duration. For example, PING gives 4000 ms. PROXY has
                // no case, so it keeps the 1000 ms default, as would any id added to the enum
                // without a case here.
                switch (timeoutId)
                {
                    // INITIALIZE and PROGRAMMING share the longest value, 120000 ms, which is two
                    // minutes.
                    case TimeoutId.INITIALIZE:
                        ret = 120000;
                        break;
                    // OPEN is listed even though 1000 equals the default, so removing this case
                    // would not change its value.
                    case TimeoutId.OPEN:
                        ret = 1000;
                        break;
                    case TimeoutId.CONNECT:
                        ret = 5000;
                        break;
                    case TimeoutId.PING:
                        ret = 4000;
                        break;
                    case TimeoutId.METADATA:
                        ret = 6000;
                        break;
                    case TimeoutId.CLOUD_INITIALIZE:
                        ret = 10000;
                        break;
                    // LINKCODE at 55000 ms is 5000 ms shorter than LINKUSER at 60000 ms.
                    case TimeoutId.LINKCODE:
                        ret = 55000;
                        break;
                    case TimeoutId.LINKUSER:
                        ret = 60000;
                        break;
                    case TimeoutId.CLOUD_STATUS:
                        ret = 10000;
                        break;
                    case TimeoutId.DIALOG:
                        ret = 2000;
                        break;
                    case TimeoutId.TRANSFER_TO_E1:
                        ret = 30000;
                        break;
                    case TimeoutId.TRANSFER_TO_CLOUD:
                        ret = 45000;
                        break;
                    case TimeoutId.LIST_PROGRAMS:
                        ret = 10000;
                        break;
                    case TimeoutId.DELETE:
                        ret = 8000;
                        break;
                    case TimeoutId.UNLINK:
                        ret = 5000;
                        break;
                    case TimeoutId.PROGRAMMING:
                        ret = 120000;
                        break;
                    // If RECONNECT_WARNING and RECONNECT_FAILURE are armed at the same moment, the
                    // warning fires after 15 s, which is 45 s before the failure fires at 60 s.
                    case TimeoutId.RECONNECT_WARNING:
                        ret = 15000;
                        break;
                    case TimeoutId.RECONNECT_FAILURE:
                        ret = 60000;
                        break;
                    case TimeoutId.SERIAL:
                        ret = 5000;
                        break;
                    case TimeoutId.OFFLINE_CMDS:
                        ret = 20000;
                        break;

                    // Longer than the 2000 ms default delay of ClearDialogEventArgs.
                    case TimeoutId.CLEAR_DIALOG:
                        ret = 3000;
                        break;
                    // Same value as the default, as with OPEN.
                    case TimeoutId.WAIT_AFTER_PROGRAM_SAVED:
                        ret = 1000;
                        break;
                }

                // The result is an int in milliseconds, which StartTimeout uses as the timer's due
                // time.
                return ret;
            }

            /// <summary>
            /// One entry per state machine, found by reference. Entries are added but never
            /// removed, so the list grows with each distinct machine that starts a timeout.
            /// </summary>
            private static List<StateMachineTimers> _stateMachines = new List<StateMachineTimers>();

            /// <summary>
            /// Timers of one state machine, keyed by timeout id. Only the methods holding
            /// _timerLock touch it.
            /// </summary>
            private class StateMachineTimers
            {
                /// <summary>
                /// Maps each timeout id to its current timer, or to null once that timer is
                /// disposed. An id absent from the dictionary was never started on this machine.
                /// </summary>
                private Dictionary<TimeoutId, System.Threading.Timer> _timers = new Dictionary<TimeoutId, System.Threading.Timer>();

                /// <summary>
                /// Each instance belongs to exactly one machine, recorded once at construction.
                /// </summary>
                public StateMachineTimers(HsmMachine stateMachine)
                {
                    StateMachine = stateMachine;
                }

                /// <summary>
                /// Compared with == in StartTimeout and KillTimeout to find this machine's entry.
                /// </summary>
                public HsmMachine StateMachine
                {
                    get;
                    private set;
                }

                /// <summary>
                /// Overwrites any existing entry without disposing it. Callers must dispose the
                /// previous timer for this id first, as StartTimeout does.
                /// </summary>
                public void Add(TimeoutId timeoutId, System.Threading.Timer timer)
                {
                    if (_timers.ContainsKey(timeoutId))
                    {
                        _timers[timeoutId] = timer;
                    }
                    else
                    {
                        _timers.Add(timeoutId, timer);
                    }
                }

                /// <summary>
                /// Disposed entries are set to null but kept, so a later Add for the same id reuses
                /// the slot.
                /// </summary>
                public void DisposeTimer(TimeoutId timeoutId)
                {
                    if (_timers.ContainsKey(timeoutId))
                    {
                        // The null check means that a second dispose of the same id, or a
                        // KillTimeout after the timer is already disposed, does nothing.
                        if (_timers[timeoutId] != null)
                        {
                            _timers[timeoutId].Dispose();
                            _timers[timeoutId] = null;
                        }
                    }
                }

                /// <summary>
                /// Reverse lookup by timer instance. The loop breaks straight after disposing
                /// because DisposeTimer writes to the dictionary, and enumeration must stop after
                /// that write.
                /// </summary>
                public void DisposeTimer(System.Threading.Timer timer)
                {
                    foreach (KeyValuePair<TimeoutId, System.Threading.Timer> t in _timers)
                    {
                        // Compares timer references, so only the exact instance passed in matches,
                        // and a timer already replaced under the same id is not found.
                        if (t.Value == timer)
                        {
                            DisposeTimer(t.Key);
                            break;
                        }
                    }
                }
            }
            /// <summary>
            /// Guards _stateMachines and every per-machine timer dictionary. Timer callbacks run on
            /// thread-pool threads.
            /// </summary>
            private static object _timerLock = new object();

            /// <summary>
            /// Arms a one-shot timeout for this state's machine. Starting an id that is already
            /// running disposes the old timer first, so each machine has at most one live timer per
            /// id and a restart pushes the deadline back instead of queueing a second event. Timers
            /// are grouped per machine, so equal ids on different machines never cancel each other.
            /// </summary>
            public static void StartTimeout(EventHandler<EventArgs> stateMachineEvents, HsmState state, TimeoutEventArgs.TimeoutId timeoutId)
            {
                // One lock serves all machines, so starting or killing a timeout on one machine
                // waits for work on any other.
                lock (_timerLock)
                {
                    // Linear search over every registered machine, matched with ==.
                    StateMachineTimers stateMachineTimers = _stateMachines.Find(s => (s.StateMachine == state.Machine));

                    if (stateMachineTimers == null)
                    {
                        // The first StartTimeout for a machine registers its timer group here.
                        stateMachineTimers = new StateMachineTimers(state.Machine);
                        _stateMachines.Add(stateMachineTimers);
                    }
                    // Dispose before creating the replacement; otherwise the old timer would keep
                    // running unreferenced and could still raise a stale timeout for this id.
                    stateMachineTimers.DisposeTimer(timeoutId);

                    // The timer is created without a due time and only started by Change below,
                    // after it has been stored. That keeps the callback from firing before the
                    // timer is registered under the lock.
                    System.Threading.Timer timer = new System.Threading.Timer((o) =>
                        {
                            // The callback captures the handler, state, id and timer group given
                            // to this call, so a firing reports to the handler that armed it.
                            lock (_timerLock)
                            {
                                // The state object passed to the constructor is the null default,
                                // so this cast gives null and the dispose is skipped. The entry is
                                // then left to be disposed by the next StartTimeout or KillTimeout
                                // for the same id.
                                System.Threading.Timer t = o as System.Threading.Timer;
                                // The one-argument Timer constructor used above passes the new
                                // timer itself as the state, so o is this timer. Because
                                // DisposeTimer(Timer) matches by reference, a callback that runs
                                // after a restart has replaced the entry finds no match and leaves
                                // the newer timer running.
                                if (t != null)
                                {
                                    stateMachineTimers.DisposeTimer(t);
                                }
                            }

                            // Raised outside the lock so handlers can call StartTimeout or
                            // KillTimeout without holding the timer lock. A KillTimeout that runs
                            // after the callback has begun cannot stop this event.
                            stateMachineEvents?.Invoke(state.Machine as InstrumentStateMachine, new TimeoutEventArgs(timeoutId));
                        }
                    );
                    // Stored before Change arms it, so the entry exists whenever the callback can
                    // run.
                    stateMachineTimers.Add(timeoutId, timer);

                    // For example, CLOUD_INITIALIZE gives 10000, so the event is raised ten
                    // seconds after this call unless the id is killed or restarted first.
                    int timeoutTime = GetTimeoutValue(timeoutId);
                    // Period 0 makes the timer fire once, for example 5000 ms after arming
                    // CONNECT.
                    timer.Change(timeoutTime, 0);
                }
            }

            /// <summary>
            /// Cancels a pending timeout. It does nothing when the machine has no timers yet or the
            /// id was never started or already disposed.
            /// </summary>
            public static void KillTimeout(HsmState state, TimeoutEventArgs.TimeoutId timeoutId)
            {
                // Takes the same lock as StartTimeout and the timer callbacks, so it cannot
                // interleave with their dictionary updates.
                lock (_timerLock)
                {
                    // A machine that never started a timeout has no entry, so Find returns null
                    // here and the null-conditional call below is skipped.
                    StateMachineTimers stateMachineTimers = _stateMachines.Find(s => (s.StateMachine == state.Machine));
                    stateMachineTimers?.DisposeTimer(timeoutId);
                }
            }
        }
        #endregion

        #endregion
    }

    /// <summary>
    /// Every member starts unset: Number is 0 and the strings are null.
    /// </summary>
    public class InstrumentUserSlot
    {
        /// <summary>
        /// All four properties have public setters, so any code holding a slot can fill or change
        /// it after construction. Nothing ties Number to the other three.
        /// </summary>
        public int Number { get; set; } = 0;
        public string Name { get; set; } = null;
        public string PipetteName { get; set; } = null;
        public string PrincipalId { get; set; } = null;
    }
}
