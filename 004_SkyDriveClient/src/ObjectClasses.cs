// The library's data classes: the token endpoint's answer and one SkyDrive item.
using System;
using System.Runtime.Serialization;

namespace SkyDriveClient.ObjectClasses
{
    /// <summary>
    /// The JSON answer of https://oauth.live.com/token, read with DataContractJsonSerializer.
    /// </summary>
    [DataContract]
    public class WindowsLiveAuthorizationCode
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }
        /// <summary>
        /// The lifetime in seconds, kept as text (the JSON number is read into it).
        /// </summary>
        [DataMember(Name = "expires_in")]
        public string ExpiresIn { get; set; }
        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// A file or folder as the v5.0 REST API describes it; the names are the JSON names.
    /// </summary>
    public class SkyDriveFileItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string parent_id { get; set; }
        public long size { get; set; }
        public string upload_location { get; set; }
        public int comments_count { get; set; }
        public bool comments_enabled { get; set; }
        public bool is_embeddable { get; set; }
        public string source { get; set; }
        public string link { get; set; }
        public string type { get; set; }
        public DateTime created_time { get; set; }
        public DateTime updated_time { get; set; }
    }
}
