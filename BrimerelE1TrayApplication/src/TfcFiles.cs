namespace Brimerel.E1.TrayApplication
{
    /// <summary>
    /// Each value is fixed explicitly from 0 to 5, so reordering members keeps their numbers. A new
    /// member needs a value not yet used.
    /// </summary>
    public enum TfcFiles
    {
        /// <summary>
        /// Device Certificate file path
        /// </summary>
        DeviceCertificate = 0,

        /// <summary>
        /// User Certificate file path
        /// </summary>
        UserCertificate = 1,

        /// <summary>
        /// File path bearing the currnet TFC mode
        /// </summary>
        CurrMod = 2,

        /// <summary>
        /// File path bearing the currnet TFC user
        /// </summary>
        CurrUser = 3,

        /// <summary>
        /// File path bearing the currnet service and device IDs
        /// </summary>
        TfcID = 4,

        /// <summary>
        /// Serial number file path
        /// </summary>
        SerialNumber = 5,
    }
}
