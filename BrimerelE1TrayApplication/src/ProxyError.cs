/*
 * Lists the result codes for operations with an instrument: success, general failures and
 * timeouts, file transfer, firmware programming, serial number, connection and user cancellation
 * outcomes.
 */
namespace Brimerel.E1.TrayApplication
{
    /// <summary>
    /// No member sets a value, so the members number from 0 in order: NoError is 0, UnknownError 1
    /// and FailedToReconnect 33. Inserting or reordering members shifts every later value wherever
    /// the codes are stored or compared as integers.
    /// </summary>
    public enum ProxyError
    {
        /// <summary>
        /// No error.
        /// </summary>
        NoError,

        /// <summary>
        /// Unknown error.
        /// </summary>
        UnknownError,

        /// <summary>
        /// Unknown E1 error.
        /// </summary>
        UnknownE1Error,

        PrincipalIdInUse,

        DownloadErrorProgramTransfer,

        UploadError,

        Timeout,

        InstrumentBusy,

        BusyHandlingPreviousCommand,

        WriteFileError,

        DeleteFileError,

        OldRemoteCommand,

        CancelledByTheUser,

        UnsupportedRemoteCommand,

        SubscribingAssetsError,

        ProgramNotFound,

        GetFileError,

        BluetoothNotAllowed,

        IncorrectPackage,

        E1ProgrammingError,

        E1ProgrammingFinalizeError,

        OpenConnectionFailure,

        VerificationError,

        InvalidSerialNumber,

        WriteSerialNumberError,

        InvalidVersionString,

        CouldNotGetMetadataFromDevice,

        UpdatingSerialNumberFailed,

        DownloadErrorFwUpdate,

        E1CommPortOpenError,

        ConnectionLost,

        DownloadForbiddenErrorProgramTransfer,

        DownloadForbiddenErrorFwUpdate,

        FailedToReconnect,
    }
}
