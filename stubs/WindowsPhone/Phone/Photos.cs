// Stand-in for the phone's photo chooser (Microsoft.Phone.Tasks) and picture library
// (Microsoft.Xna.Framework.Media): the device answers the chooser with `photo FILE`; the library
// keeps pictures as files under the device's data folder.
using System;
using System.IO;
using System.Linq;
using System.Windows;
using WindowsPhone.Host;

namespace Microsoft.Phone.Tasks
{
    public abstract class ChooserBase<TTaskEventArgs> where TTaskEventArgs : TaskEventArgs
    {
        public event EventHandler<TTaskEventArgs> Completed;
        protected void RaiseCompleted(TTaskEventArgs e)
        {
            if (Completed != null) Completed(this, e);
        }
        public abstract void Show();
    }

    public class PhotoResult : TaskEventArgs
    {
        public PhotoResult(TaskResult taskResult) : base(taskResult) { }
        public Stream ChosenPhoto { get; internal set; }
    }

    public class PhotoChooserTask : ChooserBase<PhotoResult>
    {
        static PhotoChooserTask _waiting;
        public bool ShowCamera { get; set; }

        /// <summary>True while the chooser waits for the device's `photo` answer.</summary>
        public static bool IsWaiting { get { return _waiting != null; } }

        public override void Show()
        {
            PhoneHost.Print("[task] PhotoChooserTask ShowCamera=" + ShowCamera);
            _waiting = this;
        }

        /// <summary>The device's answer: a file's full path, or null for cancel.</summary>
        public static bool Answer(string path)
        {
            var task = _waiting;
            if (task == null) return false;
            _waiting = null;
            PhotoResult result;
            if (path == null) result = new PhotoResult(TaskResult.Cancel);
            else if (!File.Exists(path)) result = new PhotoResult(TaskResult.None) { Error = new FileNotFoundException(path) };
            else result = new PhotoResult(TaskResult.OK) { ChosenPhoto = new MemoryStream(File.ReadAllBytes(path)) };
            Deployment.Current.Dispatcher.BeginInvoke(() => task.RaiseCompleted(result));
            return true;
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public sealed class Picture : IDisposable
    {
        readonly string _path;
        internal Picture(string path) { _path = path; }
        public string Name { get { return Path.GetFileName(_path); } }
        public Stream GetImage() { return new MemoryStream(File.ReadAllBytes(_path)); }
        public void Dispose() { }
    }

    public sealed class MediaLibrary : IDisposable
    {
        static string Folder
        {
            get
            {
                var dir = Path.Combine(PhoneHost.DataFolder, "pictures");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Saves under a free name based on the one given.</summary>
        public Picture SavePicture(string name, Stream source)
        {
            var path = Path.Combine(Folder, name);
            for (int i = 1; File.Exists(path); i++) path = Path.Combine(Folder, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
            using (var f = File.Create(path)) source.CopyTo(f);
            return new Picture(path);
        }

        public Picture GetPictureFromToken(string token)
        {
            var path = Path.Combine(Folder, Path.GetFileName(token));
            if (!File.Exists(path)) throw new InvalidOperationException("No picture for the token " + token);
            return new Picture(path);
        }

        /// <summary>The picture library's share: the file goes into the library; its token is returned.</summary>
        public static string Share(string file)
        {
            using (var s = File.OpenRead(file)) return new MediaLibrary().SavePicture(Path.GetFileName(file), s).Name;
        }

        public void Dispose() { }
    }
}
