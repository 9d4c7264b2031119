/*
 * Holds save data as a 32-bit mask and reads or writes it through a storage container. Load and
 * Save each open the container synchronously on mStorageDevice, which must be set first; if the
 * file is missing, Load resets to defaults. The file is 9 bytes: a 4-byte header, a version byte
 * and the mask as a little-endian uint. Save clears mSavedRequired atomically once the file is
 * written.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework.Storage;

namespace Game
{
    internal sealed class PersistentData
    {
        public StorageDevice mStorageDevice;

        /// <summary>
        /// Bitmask; GetCollectedIotaCount counts its set bits.
        /// </summary>
        public uint mIotaCollected;
        /// <summary>
        /// Cleared by ResetData and, atomically, at the end of Save.
        /// </summary>
        public int mSavedRequired;

        private readonly char[] SaveFileHeader = new char[] { 'I', '0', 'T', 'A' };
        
        /// <summary>
        /// Load rejects any file whose version byte differs, whether older or newer.
        /// </summary>
        private const byte CurrentVersion = 2;
        
        private const string FileName = "SaveFile.dat";
        private const string ContainerName = "Iota Saved Game";

        public PersistentData()
        {
            ResetData();
        }

        public int GetCollectedIotaCount()
        {
            int count = 0;
            // Tests each of the 32 bits in turn; mask 0b1011 (11) gives 3.
            for (int i = 0; i < 32; ++i)
            {
                if ((mIotaCollected & (1 << i)) != 0)
                {
                    ++count;
                }
            }
            return count;
        }

        public void Load()
        {
            StorageDevice storageDevice = mStorageDevice;
            // The Begin/End pair with a blocking WaitOne makes this a synchronous open; the
            // calling thread waits for the device.
            IAsyncResult openContainerAsyncResult = storageDevice.BeginOpenContainer(ContainerName, null, null);
            using (WaitHandle _ = openContainerAsyncResult.AsyncWaitHandle)
            {
                openContainerAsyncResult.AsyncWaitHandle.WaitOne();
                using (StorageContainer container = storageDevice.EndOpenContainer(openContainerAsyncResult))
                {
                    if (!container.FileExists(FileName))
                    {
                        // Default.
                        ResetData();
                    }
                    else
                    {
                        using (Stream fileStream = container.OpenFile(FileName, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            // InvalidSaveFileException from a bad header, a bad version or
                            // truncated data reaches the caller. mIotaCollected keeps its previous
                            // value in that case, because it is assigned last.
                            Load(fileStream);
                        }
                    }
                }
            }
        }

        public void Save()
        {
            StorageDevice storageDevice = mStorageDevice;
            IAsyncResult openContainerAsyncResult = storageDevice.BeginOpenContainer(ContainerName, null, null);
            using (WaitHandle _ = openContainerAsyncResult.AsyncWaitHandle)
            {
                openContainerAsyncResult.AsyncWaitHandle.WaitOne();
                using (StorageContainer container = storageDevice.EndOpenContainer(openContainerAsyncResult))
                {
                    // The existing file is deleted first so that CreateFile starts from an empty
                    // file.
                    if (container.FileExists(FileName))
                    {
                        container.DeleteFile(FileName);
                    }
                    using (Stream fileStream = container.CreateFile(FileName))
                    {
                        Save(fileStream);
                    }
                }
            }
            // Reached only if the container closed without an exception, so a failed save leaves
            // the flag as it was.
            Interlocked.Exchange(ref mSavedRequired, 0);
        }

        public void ResetData()
        {
            mIotaCollected = 0u;
            mSavedRequired = 0;
        }


        /// <summary>
        /// Reads the header byte by byte, then the version, then the mask; an EndOfStreamException
        /// from a short file becomes InvalidSaveFileException. For example, a version byte of 1
        /// fails with "File version "1" not supported."
        /// </summary>
        private void Load(Stream _stream)
        {
            var reader = new BinaryReader(_stream);
            try
            {
                for (int i = 0; i < SaveFileHeader.Length; ++i)
                {
                    char c = (char)reader.ReadByte();
                    if (c != SaveFileHeader[i])
                    {
                        throw new InvalidSaveFileException("Invalid file header.");
                    }
                }

                byte version = reader.ReadByte();
                if (version != CurrentVersion)
                {
                    throw new InvalidSaveFileException("File version \"" + version + "\" not supported.");
                }

                mIotaCollected = reader.ReadUInt32();
            }
            catch (EndOfStreamException)
            {
                throw new InvalidSaveFileException("File possibly corrupted.");
            }
        }

        private void Save(Stream _stream)
        {
            var writer = new BinaryWriter(_stream);
            // Write(char[]) encodes with the writer's default UTF-8 encoding, so each ASCII header
            // character takes one byte, matching the single-byte reads in Load.
            writer.Write(SaveFileHeader);
            writer.Write(CurrentVersion);
            writer.Write(mIotaCollected);
        }
    }


    /// <summary>
    /// Derives from IOException, so code that catches IO errors from storage also catches bad save
    /// data.
    /// </summary>
    internal sealed class InvalidSaveFileException : IOException
    {
        public InvalidSaveFileException(string _message)
            : base(_message)
        {
        }
    }
}
