// The library's result classes that SkydriveClient hands to its completion events.
using System;
using System.IO;
using System.Collections.Generic;

namespace SkyDriveClient.EventArgClasses
{
    public class StandardOperationArgs : EventArgs
    {
        public OperationResult Result;
        public String Error;
        public Object State;

        public StandardOperationArgs(OperationResult result, String error, Object state)
        {
            Result = result;
            Error = error;
            State = state;
        }
    }

    public class UploadFileEventArgs : EventArgs
    {
        public UploadFileResult Result;
        public String Error;
        public Object State;
        /// <summary>
        /// The id of the uploaded file, empty when the upload did not finish.
        /// </summary>
        public String ID;
        /// <summary>
        /// The file's download address ("source"), empty when the upload did not finish.
        /// </summary>
        public String Location;

        public UploadFileEventArgs(UploadFileResult result, String error, Object state, String id, String location)
        {
            Result = result;
            Error = error;
            State = state;
            ID = id;
            Location = location;
        }
    }

    public class CreateFolderEventArgs : StandardOperationArgs
    {
        public CreateFolderEventArgs(OperationResult result, Object state, String error) : base(result, error, state)
        {
        }
    }

    public class DownloadFileEnevtAgrs : StandardOperationArgs
    {
        /// <summary>
        /// The open response stream, null on error or cancel. It must be read during the event.
        /// </summary>
        public Stream FileStream;

        public DownloadFileEnevtAgrs(OperationResult result, Object state, String error, Stream fileStream) : base(result, error, state)
        {
            FileStream = fileStream;
        }
    }

    public class GetFilesEventArgs : EventArgs
    {
        public GetFilesResultEnum Result;
        /// <summary>
        /// The items listed, null on error or cancel.
        /// </summary>
        public List<ObjectClasses.SkyDriveFileItem> Files;
        public Object State;
        public String Error;

        public GetFilesEventArgs(GetFilesResultEnum result, List<ObjectClasses.SkyDriveFileItem> files, Object state, String error)
        {
            Result = result;
            Files = files;
            State = state;
            Error = error;
        }
    }
}
