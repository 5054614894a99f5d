using Newtonsoft.Json;

namespace Brimerel.E1.CloudWrapper
{
    /// <summary>
    /// A remote command from the device shadow.
    /// </summary>
    public class Command
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("executionId")]
        public string ExecutionId { get; set; }

        [JsonProperty("parameters")]
        public CommandParameters Parameters { get; set; }

        /// <summary>True when the command came from the queued (get/accepted) shadow.</summary>
        [JsonIgnore]
        public bool IsOfflineCommand { get; set; }

        /// <summary>Principal id of the user signed in on the pipette when the command arrived.</summary>
        [JsonIgnore]
        public string CurrentUserPrincipalId { get; set; }

        /// <summary>Data the tray keeps with the command (the UploadInfo of an upload).</summary>
        [JsonIgnore]
        public object CustomData { get; set; }
    }

    /// <summary>
    /// Parameters of a remote command; each command uses some of them.
    /// </summary>
    public class CommandParameters
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("secureUrl")]
        public string SecureUrl { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("quickUse")]
        public string QuickUse { get; set; }

        [JsonProperty("principalId")]
        public string PrincipalId { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }
    }

    /// <summary>
    /// A shadow document: get/accepted carries state.desired.command, update/delta carries state.command.
    /// </summary>
    public class RemoteCommand
    {
        [JsonProperty("state")]
        public RemoteCommandState State { get; set; }
    }

    /// <summary>
    /// The state part of a shadow document.
    /// </summary>
    public class RemoteCommandState
    {
        [JsonProperty("desired")]
        public RemoteCommandDesired Desired { get; set; }

        [JsonProperty("command")]
        public Command Command { get; set; }
    }

    /// <summary>
    /// The desired part of a shadow document.
    /// </summary>
    public class RemoteCommandDesired
    {
        [JsonProperty("command")]
        public Command Command { get; set; }
    }
}
