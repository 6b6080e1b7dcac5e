// Stand-in for XNA's Microsoft.Xna.Framework.Storage (which MonoGame lacks): the one local
// storage device is the folder named by the XBOX360GAME1_STORAGE environment variable (by default
// Xbox360Game1 in the user's local application data), each container a subfolder of it. Files are
// really read and written there.
using System;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        readonly string root;

        StorageDevice(string root)
        {
            this.root = root;
        }

        static string Folder
        {
            get
            {
                return Environment.GetEnvironmentVariable("XBOX360GAME1_STORAGE")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Xbox360Game1");
            }
        }

        public bool IsConnected { get { return Directory.Exists(root); } }
        public long TotalSpace { get { return new DriveInfo(root).TotalSize; } }
        public long FreeSpace { get { return new DriveInfo(root).AvailableFreeSpace; } }

        /// <summary>Chooses the one local device without asking.</summary>
        public static IAsyncResult BeginShowSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            return AsyncOperation.Start(() => new StorageDevice(Directory.CreateDirectory(Folder).FullName), callback, state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return (StorageDevice)AsyncOperation.End(result);
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            return AsyncOperation.Start(() => new StorageContainer(Directory.CreateDirectory(Path.Combine(root, displayName)).FullName), callback, state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return (StorageContainer)AsyncOperation.End(result);
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        readonly string folder;

        internal StorageContainer(string folder)
        {
            this.folder = folder;
        }

        public string[] GetFileNames(string searchPattern)
        {
            return Array.ConvertAll(Directory.GetFiles(folder, searchPattern), Path.GetFileName);
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(folder, file));
        }

        public Stream OpenFile(string file, FileMode mode, FileAccess access)
        {
            return File.Open(Path.Combine(folder, file), mode, access);
        }

        public void DeleteFile(string file)
        {
            File.Delete(Path.Combine(folder, file));
        }

        /// <summary>
        /// Does nothing in this stub, whereas in XNA disposing a container is what commits its
        /// changes. Here each write already goes straight to the folder.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
