namespace Brimerel.E1.TrayApplication
{
    /// <summary>
    /// ConnectionType.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// USB.
        /// </summary>
        USB,
        
        /// <summary>
        /// Bluetooth.
        /// </summary>
        Bluetooth,
    }
}
