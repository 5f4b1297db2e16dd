/*
 * Declares result and state enums for the client's operations, a serializable token holder, and
 * event-argument types that carry an operation's outcome, progress or share link. LiveUserToken
 * converts a relative expiry in seconds into an absolute local time when it is built. Its
 * parameterless constructor leaves every property unset.
 */
using System;
using System.Runtime.Serialization;

namespace SkyDriveClient
{
    //--- ENUMS, DATA CONTRACTS ----
    public enum UploadFileResult { Done, Error, Timeout, Canceled };

	public enum OperationResult { Done, Error, Canceled };

	public enum UpdateResult  { Done, Error, Timeout, Canceled }

    public enum LoginResult {Logged, AccessDenied, Canceled, NoNetwork}

    public enum GetFilesResultEnum {Done, Error, Canceled }

    public enum RenewTokenResult { Done, Error, Canceled}
	[DataContract]
	public class LiveUserToken
	{
		[DataMember]
		public string Token { get; set; }
		[DataMember]
        public DateTime ExpiresIn { get; set; }
		[DataMember]
		public string Code { get; set; }
		[DataMember]
		public string RefreshToken { get; set; }
		
		public LiveUserToken() { }
		public LiveUserToken(string token, string expires, string code, string refresh_token)
		{
			Token = token;
            // The expires string must parse as an int: int.Parse throws on null or non-numeric
            // text, after Token is already assigned.
            int e = int.Parse(expires);
            Code = code;
            // Expiry is counted from construction time: for example, "3600" at 10:00 gives 11:00
            // local time.
            ExpiresIn = System.DateTime.Now.AddSeconds(e);
			RefreshToken = refresh_token;
		}
	}
	
    public enum CurrentProcessType {Idle, Logginin, Uploading, Downloading, GettingFiles, CreatingFolder, RenewToken, UpdatingProperties, ShareLink };

    public enum Themes
    {
        dark,light
    }
}

namespace SkyDriveClient.EventArgClasses
{
	public class UpdateFileEventArgs : StandardOperationArgs
	{
        public UpdateFileEventArgs(OperationResult result, String error, Object state) : base(result, error, state)
        {
        }
	}

    public class OperationProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Stored exactly as passed, with no range check.
        /// </summary>
        public int Percentage;
        public OperationProgressEventArgs(int percentage)
        {
            this.Percentage = percentage;
        }
    }

    public class LoginResultEventArgs : EventArgs
    {
		public LoginResult result;
		public String ErrorString;
		public LoginResultEventArgs(LoginResult Result, String errorString)
		{
            result = Result;
            ErrorString = errorString;
		}
    }

	public class ShareLinkArgs : StandardOperationArgs
	{
		public string Link;
		/// <summary>
		/// Result, error and state go to the base constructor, and only the link is kept here.
		/// </summary>
		public ShareLinkArgs(OperationResult result, string error, string link, Object state) : base(result, error, state)
		{
			Link = link;
		}
	}
}
