using System.Threading;
using System;

namespace Nimbus
{
    /// <summary>
    /// Private parser used to detect when a command has finished showing its output
    /// </summary>
    class OperatingModeParser : Parser
    {
        // Set to detect which mode the device is currently running
        public DeviceConnection.operationModeId DetectedMode { get; set; }

        // Event to trigger when the response is available (notifies any waiting threads)
        private ManualResetEvent eventToTrigger;

        /// <summary>
        /// The pattern decides which lines reach ParseCommand, so any mode string tested there must
        /// also be in it.
        /// </summary>
        public OperatingModeParser(ManualResetEvent trigger) : base("Bootloader|Device in application mode|MonitorProgram:")
        {
            DetectedMode = DeviceConnection.operationModeId.unknownMode;
            eventToTrigger = trigger;
        }

        /// <summary>
        /// Anything matched that is neither bootloader nor monitor text counts as application mode.
        /// Returning true lets the line pass on.
        /// </summary>
        public override bool ParseCommand(string contents)
        {
            // Parse the mode from device response
            if (contents.Contains("Bootloader"))
                DetectedMode = DeviceConnection.operationModeId.bootloaderMode;
            else if (contents.Contains("MonitorProgram:"))
                DetectedMode = DeviceConnection.operationModeId.monitorProgramMode;
            else
                DetectedMode = DeviceConnection.operationModeId.applicationMode;

                // Wakes the thread waiting for the mode, once DetectedMode has been set.
                eventToTrigger.Set();
            // Stop parsing
            return true;
        }
    }
}
