// Stand-in for Microsoft.Xna.Framework.Storage (XNA 4.0), which MonoGame does not ship.
// The device selector completes at once with a device on a folder of the user's local
// application data; a container is a sub-folder there, and its files are real files.
using System;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        private readonly string mPath;

        private StorageDevice(string _path)
        {
            mPath = _path;
        }

        public static IAsyncResult BeginShowSelector(PlayerIndex _player, AsyncCallback _callback, object _state)
        {
            // The player argument is ignored here, so every player gets the same folder, unlike
            // XNA's selector, which picks storage for the given player.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), AppDomain.CurrentDomain.FriendlyName);
            return CompletedResult.Complete(new StorageDevice(path), _callback, _state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult _result)
        {
            return (StorageDevice)((CompletedResult)_result).mValue;
        }

        public IAsyncResult BeginOpenContainer(string _displayName, AsyncCallback _callback, object _state)
        {
            var path = Path.Combine(mPath, _displayName);
            Directory.CreateDirectory(path);
            return CompletedResult.Complete(new StorageContainer(path), _callback, _state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult _result)
        {
            return (StorageContainer)((CompletedResult)_result).mValue;
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        private readonly string mPath;

        internal StorageContainer(string _path)
        {
            mPath = _path;
        }

        public bool FileExists(string _file)
        {
            return File.Exists(Path.Combine(mPath, _file));
        }

        public Stream OpenFile(string _file, FileMode _mode, FileAccess _access, FileShare _share)
        {
            return File.Open(Path.Combine(mPath, _file), _mode, _access, _share);
        }

        public Stream CreateFile(string _file)
        {
            return File.Create(Path.Combine(mPath, _file));
        }

        public void DeleteFile(string _file)
        {
            File.Delete(Path.Combine(mPath, _file));
        }

        /// <summary>
        /// Empty here: files are plain files, and nothing is committed on Dispose, whereas XNA
        /// commits a container's changes when it is disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
