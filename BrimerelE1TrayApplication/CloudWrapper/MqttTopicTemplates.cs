namespace Brimerel.E1.CloudWrapper
{
    /// <summary>
    /// MQTT topics as string.Format templates. {0} is the device type (Statics.TFC_MODEL_TYPE) and {1} the device id,
    /// except for the shadow topics, whose {0} is the device id.
    /// </summary>
    public static class MqttTopicTemplates
    {
        /// <summary>Linking code reply (sub). {0} type, {1} device id.</summary>
        public const string LINKCODE = "tfc/{0}/{1}/linkcode";
        /// <summary>Linking code request (pub). {0} type, {1} device id.</summary>
        public const string GET_LINKCODE = "tfc/{0}/{1}/linkcode/get";
        /// <summary>User linked with the code (sub). {0} type, {1} device id, {2} linking code.</summary>
        public const string LINKUSER = "tfc/{0}/{1}/linkuser/{2}";
        /// <summary>Link result (pub). {0} type, {1} device id, {2} linking code.</summary>
        public const string LINKUSER_ACK = "tfc/{0}/{1}/linkuser/{2}/ack";
        /// <summary>Online status (pub). {0} type, {1} device id.</summary>
        public const string DEVICE_STATUS = "tfc/{0}/{1}/status";
        /// <summary>Device metadata (pub). {0} type, {1} device id.</summary>
        public const string UPDATE_METADATA = "tfc/{0}/{1}/metadata";
        /// <summary>Shadow update (pub). {0} device id.</summary>
        public const string SHADOW_MESSAGE = "$aws/things/{0}/shadow/update";
        /// <summary>Shadow get, asks for queued commands (pub). {0} device id.</summary>
        public const string GET_ACCEPTED_REMOTE_COMMANDS = "$aws/things/{0}/shadow/get";
        /// <summary>Shadow get reply (sub). {0} device id.</summary>
        public const string ACCEPTED_REMOTE_COMMANDS = "$aws/things/{0}/shadow/get/accepted";
        /// <summary>Shadow delta, live commands (sub). {0} device id.</summary>
        public const string REMOTE_COMMAND = "$aws/things/{0}/shadow/update/delta";
        /// <summary>Command progress and result (pub). {0} type, {1} device id, {2} execution id.</summary>
        public const string REMOTE_COMMAND_ACK = "tfc/{0}/{1}/command/{2}/ack";
        /// <summary>Secure upload URL reply (sub). {0} type, {1} device id, {2} principal id.</summary>
        public const string SECURE_UPLOAD_URL = "tfc/{0}/{1}/file/secureuploadurl/{2}";
        /// <summary>Secure upload URL request (pub). {0} type, {1} device id, {2} principal id.</summary>
        public const string GET_SECURE_UPLOAD_URL = "tfc/{0}/{1}/file/secureuploadurl/{2}/get";
        /// <summary>Upload finished (pub). {0} type, {1} device id, {2} principal id, {3} asset id.</summary>
        public const string UPLOAD_COMPLETED = "tfc/{0}/{1}/file/uploadcompleted/{2}/{3}";
    }
}
