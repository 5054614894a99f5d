namespace Brimerel.E1.CloudWrapper
{
    /// <summary>
    /// Cloud endpoints, the device type and the claim-certificate secrets.
    /// </summary>
    public static class Statics
    {
        /// <summary>Device type: the first part of most topics and CloudDevice.Type.</summary>
        public const string TFC_MODEL_TYPE = "e1";

        /// <summary>Device-connect (registration) endpoints.</summary>
        public const string DEVICE_CONNECT_TEST_URL = "https://device-connect.test.cloud.example.com/device-connect";
        public const string DEVICE_CONNECT_PROD_URL = "https://device-connect.cloud.example.com/device-connect";
        public const string DEVICE_CONNECT_STAGE_URL = "https://device-connect.stage.cloud.example.com/device-connect";

        /// <summary>Broker-endpoint (MQTT host and port) endpoints.</summary>
        public const string MRGR_TEST_URL = "https://mrgr.test.cloud.example.com/broker-endpoint";
        public const string MRGR_PROD_URL = "https://mrgr.cloud.example.com/broker-endpoint";
        public const string MRGR_STAGE_URL = "https://mrgr.stage.cloud.example.com/broker-endpoint";

        /// <summary>Claim-certificate secrets (hidden): t/tl pre-production US, cs/csl test non-US,
        /// p/pl production US, cp/cpl production non-US. The *l values are the last body line of the claim PEM.</summary>
        public const string t = "<claim-secret-t>";
        public const string tl = "<claim-line-tl>";
        public const string cs = "<claim-secret-cs>";
        public const string csl = "<claim-line-csl>";
        public const string p = "<claim-secret-p>";
        public const string pl = "<claim-line-pl>";
        public const string cp = "<claim-secret-cp>";
        public const string cpl = "<claim-line-cpl>";
    }
}
