// The library's request state classes that SkydriveClient passes through its asynchronous
// calls.
using System;
using System.IO;
using System.Net;

namespace SkyDriveClient
{
    /// <summary>
    /// Keeps a pending HttpWebRequest together with the caller's state object, so both travel
    /// through one asynchronous callback.
    /// </summary>
    public class HttpRequestArguments
    {
        public HttpWebRequest request;
        public Object state;
    }

    /// <summary>
    /// Holds everything one upload needs: the target folder, the file name, the stream to send, the
    /// AutoCloseStream flag and the caller's state.
    /// </summary>
    public class UploadFileArguments
    {
        public string FolderName;
        public string FileName;
        public Stream FileStream;
        public bool AutoCloseStream;
        public Object State;
    }
}

namespace SkyDriveClient.ArgumentClasses
{
    public class RenewTokenArguments
    {
        public HttpWebRequest Request;
        public Object State;
    }

    public class GetFilesArguments
    {
        public HttpWebRequest Request;
        public Object State;
    }

    public class DownloadFileAgruments
    {
        public HttpWebRequest Request;
        public Object State;
    }

    /// <summary>
    /// The folder's name and description go with the request that creates it, so the callback has
    /// both at hand.
    /// </summary>
    public class FolderCreateArguments
    {
        public string FolderName;
        public string FolderDescription;
        public HttpWebRequest Request;
        public Object State;
    }
}
