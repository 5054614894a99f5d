using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brimerel.E1.CloudWrapper
{
    /// <summary>
    /// Reply to a linking code request.
    /// </summary>
    public class GetLinkcodeResponse
    {
        [JsonProperty("linkCode")]
        public string LinkCode { get; set; }
    }

    /// <summary>
    /// A user linked with the code: its principal id and its certificate.
    /// </summary>
    public class GetLinkUserResponse
    {
        [JsonProperty("principalId")]
        public string PrincipalId { get; set; }

        [JsonProperty("certificateMetadata")]
        public CertificateMetadata CertificateMetadata { get; set; }
    }

    /// <summary>
    /// A user's certificate and private key (PEM).
    /// </summary>
    public class CertificateMetadata
    {
        [JsonProperty("privateKey")]
        public string PrivateKey { get; set; }

        [JsonProperty("certificate")]
        public string Certificate { get; set; }
    }

    /// <summary>
    /// Reply to a secure upload URL request.
    /// </summary>
    public class UploadInfo
    {
        [JsonProperty("secureUploadUrl")]
        public string SecureUploadUrl { get; set; }

        [JsonProperty("assetId")]
        public string AssetId { get; set; }

        /// <summary>The local file to upload.</summary>
        [JsonIgnore]
        public string FilePath { get; set; }
    }

    /// <summary>
    /// Result of GET_FILE_LIST_FROM_E1.
    /// </summary>
    public class ProgramList
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("result")]
        public ProgramsJson Result { get; set; }
    }

    /// <summary>
    /// The programs of a ProgramList.
    /// </summary>
    public class ProgramsJson
    {
        [JsonProperty("programs")]
        public List<ProgramJson> Programs { get; set; }
    }

    /// <summary>
    /// One program on the pipette.
    /// </summary>
    public class ProgramJson
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("filePath")]
        public string FilePath { get; set; }

        [JsonProperty("quickUse")]
        public string QuickUse { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Result of FILE_TRANSFER_TO_CLOUD.
    /// </summary>
    public class UploadProgram
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("result")]
        public UploadResult Result { get; set; }
    }

    /// <summary>
    /// The asset an upload was stored as.
    /// </summary>
    public class UploadResult
    {
        [JsonProperty("assetId")]
        public string AssetId { get; set; }
    }

    /// <summary>
    /// Shadow report of the firmware version: {"state":{"reported":{"fwVersion":"..."}}}.
    /// </summary>
    public class Firmware
    {
        [JsonProperty("state")]
        public ResultJson Result { get; set; }
    }

    /// <summary>
    /// The state part of a firmware report.
    /// </summary>
    public class ResultJson
    {
        [JsonProperty("reported")]
        public ReportedJson Reported { get; set; }
    }

    /// <summary>
    /// The reported part of a firmware report.
    /// </summary>
    public class ReportedJson
    {
        [JsonProperty("fwVersion")]
        public string FirmwareVersion { get; set; }
    }
}
