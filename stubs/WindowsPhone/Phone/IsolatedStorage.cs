// Stand-in for the phone's isolated storage (System.IO.IsolatedStorage): a folder per app under
// the device's data folder; '\' and '/' both separate; settings saved with DataContractSerializer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using WindowsPhone.Host;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// Each public path goes through Full onto the host's store folder, so files, folders and
    /// streams all resolve there; settings are a dictionary loaded once per store folder from one
    /// file and written back by Save, with the saved values' type names on its first line so they
    /// can be read back.
    /// </summary>
    public class IsolatedStorageException : Exception
    {
        public IsolatedStorageException(string message) : base(message) { }
        public IsolatedStorageException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class IsolatedStorageFile : IDisposable
    {
        readonly string _root;

        IsolatedStorageFile(string root)
        {
            _root = root;
            Directory.CreateDirectory(root);
        }

        public static IsolatedStorageFile GetUserStoreForApplication() { return new IsolatedStorageFile(PhoneHost.StoreFolder); }

        /// <summary>The full path on disk of a store path.</summary>
        internal string Full(string path)
        {
            var rel = (path ?? "").Replace('\\', '/').TrimStart('/');
            return rel.Length == 0 ? _root : Path.Combine(_root, rel);
        }

        /// <summary>
        /// The three sizes are fixed values here, with a zero used size; the phone reports the
        /// store's real free space and the bytes it holds.
        /// </summary>
        public long AvailableFreeSpace { get { return long.MaxValue / 2; } }
        public long Quota { get { return long.MaxValue / 2; } }
        public long UsedSize { get { return 0; } }

        public bool FileExists(string path) { return File.Exists(Full(path)); }
        public bool DirectoryExists(string path) { return Directory.Exists(Full(path)); }
        public void CreateDirectory(string dir) { Directory.CreateDirectory(Full(dir)); }

        public void DeleteDirectory(string dir)
        {
            var full = Full(dir);
            if (!Directory.Exists(full)) throw new IsolatedStorageException("Directory not found: " + dir);
            if (Directory.EnumerateFileSystemEntries(full).Any()) throw new IsolatedStorageException("Directory not empty: " + dir);
            Directory.Delete(full);
        }

        public void DeleteFile(string file)
        {
            var full = Full(file);
            if (!File.Exists(full)) throw new IsolatedStorageException("File not found: " + file);
            File.Delete(full);
        }

        public void MoveFile(string sourceFileName, string destinationFileName) { File.Move(Full(sourceFileName), Full(destinationFileName)); }
        public void MoveDirectory(string sourceDirectoryName, string destinationDirectoryName) { Directory.Move(Full(sourceDirectoryName), Full(destinationDirectoryName)); }
        public void CopyFile(string sourceFileName, string destinationFileName) { File.Copy(Full(sourceFileName), Full(destinationFileName)); }
        public void CopyFile(string sourceFileName, string destinationFileName, bool overwrite) { File.Copy(Full(sourceFileName), Full(destinationFileName), overwrite); }

        static void Split(string full, out string dir, out string pattern)
        {
            if (Directory.Exists(full)) { dir = full; pattern = "*"; return; }
            dir = Path.GetDirectoryName(full);
            pattern = Path.GetFileName(full);
        }

        public string[] GetFileNames() { return GetFileNames("*"); }

        /// <summary>Bare names of the files matching the pattern, such as items\*.jpg.</summary>
        public string[] GetFileNames(string searchPattern)
        {
            string dir, pattern;
            Split(Full(searchPattern), out dir, out pattern);
            if (!Directory.Exists(dir)) return new string[0];
            return Directory.GetFiles(dir, pattern).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        public string[] GetDirectoryNames() { return GetDirectoryNames("*"); }

        public string[] GetDirectoryNames(string searchPattern)
        {
            string dir, pattern;
            var full = Full(searchPattern);
            dir = Path.GetDirectoryName(full);
            pattern = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return new string[0];
            return Directory.GetDirectories(dir, pattern).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        public IsolatedStorageFileStream OpenFile(string path, FileMode mode) { return new IsolatedStorageFileStream(path, mode, this); }
        public IsolatedStorageFileStream OpenFile(string path, FileMode mode, FileAccess access) { return new IsolatedStorageFileStream(path, mode, access, this); }
        public IsolatedStorageFileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share) { return new IsolatedStorageFileStream(path, mode, access, share, this); }
        public IsolatedStorageFileStream CreateFile(string path) { return new IsolatedStorageFileStream(path, FileMode.Create, this); }
        public DateTimeOffset GetLastWriteTime(string path) { return File.GetLastWriteTime(Full(path)); }

        public void Remove() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }
        public void Dispose() { }
    }

    public class IsolatedStorageFileStream : FileStream
    {
        public IsolatedStorageFileStream(string path, FileMode mode, IsolatedStorageFile isf)
            : this(path, mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite, FileShare.Read, isf) { }
        public IsolatedStorageFileStream(string path, FileMode mode, FileAccess access, IsolatedStorageFile isf)
            : this(path, mode, access, FileShare.Read, isf) { }
        public IsolatedStorageFileStream(string path, FileMode mode, FileAccess access, FileShare share, IsolatedStorageFile isf)
            : base((isf ?? IsolatedStorageFile.GetUserStoreForApplication()).Full(path), mode, access, share) { }
    }

    /// <summary>Key-value settings kept in the app's store; Save writes them.</summary>
    public sealed class IsolatedStorageSettings : IDictionary<string, object>
    {
        const string FileName = "__ApplicationSettings";
        static IsolatedStorageSettings _app;
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly string _store;

        IsolatedStorageSettings(string store)
        {
            _store = store;
            var file = Path.Combine(store, FileName);
            if (!File.Exists(file)) return;
            try
            {
                var lines = File.ReadAllText(file).Split(new[] { '\n' }, 2);
                var known = lines[0].Split('|').Where(n => n.Length > 0).Select(n => Type.GetType(n, false)).Where(t => t != null);
                using (var reader = XmlReader.Create(new StringReader(lines[1])))
                    _values = (Dictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>), known).ReadObject(reader);
            }
            catch (Exception) { _values = new Dictionary<string, object>(); }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                var store = PhoneHost.StoreFolder;
                if (_app == null || _app._store != store) _app = new IsolatedStorageSettings(store);
                return _app;
            }
        }

        /// <summary>The device drops the cached settings when it starts an app.</summary>
        internal static void Reset() { _app = null; }

        /// <summary>The phone saves the settings an app has loaded when the app exits.</summary>
        internal static void SaveLoaded() { if (_app != null) _app.Save(); }

        public void Save()
        {
            Directory.CreateDirectory(_store);
            var known = _values.Values.Where(v => v != null).Select(v => v.GetType()).Distinct().ToList();
            var sw = new StringWriter();
            using (var writer = XmlWriter.Create(sw))
                new DataContractSerializer(typeof(Dictionary<string, object>), known).WriteObject(writer, _values);
            File.WriteAllText(Path.Combine(_store, FileName), string.Join("|", known.Select(t => t.AssemblyQualifiedName)) + "\n" + sw);
        }

        public object this[string key] { get { return _values[key]; } set { _values[key] = value; } }
        public ICollection<string> Keys { get { return _values.Keys; } }
        public ICollection<object> Values { get { return _values.Values; } }
        public int Count { get { return _values.Count; } }
        public bool IsReadOnly { get { return false; } }
        public void Add(string key, object value) { _values.Add(key, value); }
        public bool Contains(string key) { return _values.ContainsKey(key); }
        public bool ContainsKey(string key) { return _values.ContainsKey(key); }
        public bool Remove(string key) { return _values.Remove(key); }
        public void Clear() { _values.Clear(); }
        public bool TryGetValue<T>(string key, out T value)
        {
            object v;
            if (_values.TryGetValue(key, out v) && v is T) { value = (T)v; return true; }
            value = default(T);
            return false;
        }
        bool IDictionary<string, object>.TryGetValue(string key, out object value) { return _values.TryGetValue(key, out value); }
        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) { _values.Add(item.Key, item.Value); }
        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) { return ((ICollection<KeyValuePair<string, object>>)_values).Contains(item); }
        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { ((ICollection<KeyValuePair<string, object>>)_values).CopyTo(array, arrayIndex); }
        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) { return _values.Remove(item.Key); }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return _values.GetEnumerator(); }
        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() { return _values.GetEnumerator(); }
    }
}
