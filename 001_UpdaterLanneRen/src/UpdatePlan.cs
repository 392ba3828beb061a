/*
 * Defines the JSON shape of an update plan and parses it with DataContractJsonSerializer, mapping
 * snake_case keys such as to_version and from_exe_sha256 onto fields. TryParse returns null
 * instead of throwing, and IsDelta decides whether the plan describes a delta download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Updater_LanneRen
{
    [DataContract]
    public sealed class UpdatePlanFileDto
    {
        [DataMember(Name = "path")]
        public string Path;

        [DataMember(Name = "sha256")]
        public string Sha256;

        [DataMember(Name = "bytes")]
        public long Bytes;
    }

    [DataContract]
    public sealed class UpdatePlanDto
    {
        [DataMember(Name = "mode")]
        public string Mode;

        [DataMember(Name = "to_version")]
        public string ToVersion;

        [DataMember(Name = "url")]
        public string Url;

        [DataMember(Name = "sha256")]
        public string Sha256;

        [DataMember(Name = "bytes")]
        public long Bytes;

        [DataMember(Name = "from_exe_sha256")]
        public string FromExeSha256;

        [DataMember(Name = "files")]
        public List<UpdatePlanFileDto> Files;

        [DataMember(Name = "removed")]
        public List<string> Removed;

        /// <summary>
        /// Returns null for empty text, for text not starting with "{" (such as a plain "Error"
        /// reply), or for anything the serializer rejects. Keys missing from the JSON leave their
        /// fields at null or 0.
        /// </summary>
        public static UpdatePlanDto TryParse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            string t = json.Trim();
            if (!t.StartsWith("{"))
            {
                return null;
            }
            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(UpdatePlanDto));
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(t)))
                {
                    return ser.ReadObject(ms) as UpdatePlanDto;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only when mode is "delta" in any case and url starts with "http", which also admits
        /// https.
        /// </summary>
        public bool IsDelta
        {
            get
            {
                return Mode != null && Mode.Equals("delta", StringComparison.OrdinalIgnoreCase)
                    && Url != null && Url.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
