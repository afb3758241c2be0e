/*
 * An encrypted store of named documents on top of a sub-store: the driver store when it is asked
 * for and its driver runs, otherwise a FileStore folder. Each store has its own key, kept in the
 * key file StoreKeyName (and its copy StoreKeyName + "2") encrypted with the encryption key the
 * subclass passes; the key file is made only by an instance that may create the store. A document
 * "name" is kept as "name.<EncryptionExt>": the text encrypted with the store key through Secure,
 * after a hash of the signing key and the cipher text that a read checks. Every int result is a
 * winerror value, and ERROR_FILE_NOT_FOUND is the one code for a document, or a store, that does
 * not exist. The static helpers keep a store's upgrade version in a file beside the store folders.
 */
using System;
using System.IO;
using System.Text;

using DALTALIX.Log;

namespace DALTALIX.Store
{
    public partial class EncStore : IDisposable
    {
        #region Constants
        public const string STORE_KEY_NAME = "Store";
        public const string TEMP_EXT = ".tmp";
        public const string BACKUP_EXT = ".bak";
        public const string UPGRADE_VERSION_EXT = ".ver";
        private const int SIGNATURE_SIZE = Secure.SHA256_HASH_SIZE;
        #endregion

        #region Member Variables
        protected int m_accessTag1;
        protected int m_accessTag2;
        protected string m_description;
        protected bool m_canCreateStore;
        protected bool m_useDriverStore;
        protected string m_path;
        protected string m_storeName;
        protected string m_subDir;
        protected string m_encKey;
        protected string m_signKey;

        private ISubStore m_store;
        /// <summary>
        /// The store's own key, or null when the key file could not be read; m_keyStatus then
        /// holds the reason, which every encrypted read and write returns.
        /// </summary>
        private string m_storeKey;
        private int m_keyStatus;
        #endregion

        /// <summary>
        /// Opens the store. accessTag1 is the tag under which this process gets access to the
        /// store; path, when given, is the store folder itself, otherwise the folder is storeName
        /// under subDir ("Store" means the store path of Directories).
        /// </summary>
        public EncStore(int accessTag1, int accessTag2, string description, bool canCreateStore, bool useDriverStore,
            string path, string storeName, string subDir, string encExt, string encKey, string signKey)
        {
            m_accessTag1 = accessTag1;
            m_accessTag2 = accessTag2;
            m_description = description;
            m_canCreateStore = canCreateStore;
            m_useDriverStore = useDriverStore;
            m_path = path;
            m_storeName = storeName;
            m_subDir = subDir;
            EncryptionExt = encExt;
            m_encKey = encKey;
            m_signKey = signKey;

            if (useDriverStore)
            {
                OpenDriverStore(ref m_store);
            }
            if (m_store == null)
            {
                m_store = new FileStore(accessTag1, accessTag2, description, FolderPath(path, storeName, subDir), true);
            }

            // The grant stays when the store is disposed, since other instances of the process
            // may still be using the folder under the same tag.
            if (accessTag1 != 0)
            {
                m_store.EnsureAccess(accessTag1);
            }

            m_keyStatus = LoadStoreKey(out m_storeKey);
        }

        /// <summary>
        /// Sets store to a DriverStore when the driver is there (EncStore.Driver.cs).
        /// </summary>
        partial void OpenDriverStore(ref ISubStore store);

        public virtual object Clone()
        {
            return new EncStore(m_accessTag1, m_accessTag2, m_description, m_canCreateStore, m_useDriverStore,
                m_path, m_storeName, m_subDir, EncryptionExt, m_encKey, m_signKey);
        }

        #region Properties
        public string EncryptionExt { get; private set; }
        public string StoreName { get { return m_storeName; } }
        public string StoreKeyName { get { return STORE_KEY_NAME; } }
        public string StorePath { get { return m_store.StorePath(); } }
        #endregion

        #region Encrypted documents
        public int WriteEncryptedFile(string fileName, string text)
        {
            if (m_storeKey == null)
                return m_keyStatus;

            byte[] cipher;
            int err = Secure.BufferEncryption(m_storeKey, text, out cipher);
            if (err == 0)
                err = WriteSigned(fileName, cipher);
            return err;
        }

        public int WriteEncryptedFile(string fileName, byte[] data)
        {
            if (m_storeKey == null)
                return m_keyStatus;

            byte[] cipher;
            int err = Secure.BufferEncryption(m_storeKey, data, out cipher);
            if (err == 0)
                err = WriteSigned(fileName, cipher);
            return err;
        }

        public int ReadEncryptedFile(string fileName, out string text)
        {
            text = null;
            byte[] cipher;
            int err = ReadSigned(fileName, out cipher);
            if (err == 0)
                err = Secure.BufferDecryption(m_storeKey, cipher, out text);
            return err;
        }

        public int ReadEncryptedFile(string fileName, ref byte[] data)
        {
            byte[] cipher;
            int err = ReadSigned(fileName, out cipher);
            if (err == 0)
                err = Secure.BufferDecryption(m_storeKey, cipher, out data);
            return err;
        }

        /// <summary>
        /// Returns 0 when the document exists and ERROR_FILE_NOT_FOUND when it does not.
        /// </summary>
        public int EncryptedFileExists(string fileName)
        {
            int size;
            return m_store.Size(EncryptedName(fileName), out size);
        }

        public int DeleteEncyrptedFile(string fileName)
        {
            return m_store.Delete(EncryptedName(fileName));
        }
        #endregion

        #region Plain entries
        /// <summary>
        /// Reads an entry by its full name (as List gives it) without the store's encryption.
        /// </summary>
        public int ReadFile(string fileName, out byte[] data)
        {
            return m_store.Read(fileName, out data);
        }

        public int WriteFile(string fileName, byte[] data)
        {
            return m_store.Write(fileName, data.Length, data);
        }

        public int DeleteFile(string fileName)
        {
            return m_store.Delete(fileName);
        }

        public int List(out string[] fileList)
        {
            return m_store.List(out fileList);
        }

        /// <summary>
        /// The path of an entry; with encrypted true, of the document fileName.
        /// </summary>
        public string GetFilePath(string fileName, bool encrypted = false)
        {
            return m_store.GetFilePath(encrypted ? EncryptedName(fileName) : fileName);
        }

        /// <summary>
        /// Deletes every entry of the store, its key files too.
        /// </summary>
        public int Uninstall(bool bUninstall)
        {
            m_storeKey = null;
            m_keyStatus = winerror.ERROR_FILE_NOT_FOUND;
            return m_store.DeleteAll(bUninstall);
        }

        public int DisableDefense()
        {
            return m_store.DisableDefense();
        }

        public int EnableDefense()
        {
            return m_store.EnableDefense();
        }
        #endregion

        #region Store key and signature
        private string EncryptedName(string fileName)
        {
            return fileName + "." + EncryptionExt;
        }

        /// <summary>
        /// Reads the store key from the key file or its copy. When neither exists and this
        /// instance may create the store, a new key is made and written to both.
        /// </summary>
        private int LoadStoreKey(out string key)
        {
            int err = ReadKeyFile(StoreKeyName, out key);
            if (err != winerror.ERROR_SUCCESS)
                err = ReadKeyFile(StoreKeyName + "2", out key);

            if (err == winerror.ERROR_FILE_NOT_FOUND && m_canCreateStore)
            {
                err = Secure.GenerateNewKey(out key);
                if (err == 0)
                    err = WriteKeyFile(StoreKeyName, key);
                if (err == 0)
                    err = WriteKeyFile(StoreKeyName + "2", key);
                Service.Log.Write(LogSeverity.Information, LogCat.Store, "EncStore: {0}: created store {1}, error {2}", m_description, m_storeName, err);
            }

            if (err != winerror.ERROR_SUCCESS)
                key = null;
            return err;
        }

        private int ReadKeyFile(string keyName, out string key)
        {
            key = null;
            byte[] raw;
            int err = m_store.Read(EncryptedName(keyName), out raw);
            if (err == winerror.ERROR_SUCCESS)
                err = Secure.BufferDecryption(m_encKey, raw, out key);
            return err;
        }

        private int WriteKeyFile(string keyName, string key)
        {
            byte[] raw;
            int err = Secure.BufferEncryption(m_encKey, key, out raw);
            if (err == 0)
                err = m_store.Write(EncryptedName(keyName), raw.Length, raw);
            return err;
        }

        /// <summary>
        /// The hash of the signing key followed by the cipher text.
        /// </summary>
        private int Sign(byte[] cipher, int offset, out byte[] signature)
        {
            byte[] signKey = Encoding.UTF8.GetBytes(m_signKey ?? string.Empty);
            byte[] data = new byte[signKey.Length + cipher.Length - offset];
            Array.Copy(signKey, data, signKey.Length);
            Array.Copy(cipher, offset, data, signKey.Length, cipher.Length - offset);
            return Secure.GetBufferHash256(data, out signature);
        }

        private static bool SameSignature(byte[] signature, byte[] content)
        {
            for (int i = 0; i < SIGNATURE_SIZE; i++)
            {
                if (signature[i] != content[i])
                    return false;
            }
            return true;
        }

        private int WriteSigned(string fileName, byte[] cipher)
        {
            byte[] signature;
            int err = Sign(cipher, 0, out signature);
            if (err != 0)
                return err;

            byte[] content = new byte[SIGNATURE_SIZE + cipher.Length];
            Array.Copy(signature, content, SIGNATURE_SIZE);
            Array.Copy(cipher, 0, content, SIGNATURE_SIZE, cipher.Length);
            return m_store.Write(EncryptedName(fileName), content.Length, content);
        }

        private int ReadSigned(string fileName, out byte[] cipher)
        {
            cipher = null;
            if (m_storeKey == null)
                return m_keyStatus;

            byte[] content;
            int err = m_store.Read(EncryptedName(fileName), out content);
            if (err != winerror.ERROR_SUCCESS)
                return err;

            byte[] signature;
            if (content.Length <= SIGNATURE_SIZE || Sign(content, SIGNATURE_SIZE, out signature) != 0 ||
                !SameSignature(signature, content))
            {
                Service.Log.Write(LogSeverity.Error, LogCat.Store, "EncStore: {0}: {1} in store {2} fails its signature", m_description, fileName, m_storeName);
                return winerror.ERROR_INVALID_DATA;
            }

            cipher = new byte[content.Length - SIGNATURE_SIZE];
            Array.Copy(content, SIGNATURE_SIZE, cipher, 0, cipher.Length);
            return winerror.ERROR_SUCCESS;
        }
        #endregion

        #region Static helpers
        public static string AddTempExt(string path)
        {
            return path + TEMP_EXT;
        }

        public static string AddBackupExt(string path)
        {
            return path + BACKUP_EXT;
        }

        /// <summary>
        /// The folder of a store: path when given, else storeName under subDir, where "Store" is
        /// the store path of Directories and any other name a folder of the application data.
        /// </summary>
        protected static string FolderPath(string path, string storeName, string subDir)
        {
            if (!string.IsNullOrEmpty(path))
                return path;

            string root = (string.Compare(subDir, Directories.StoreDir, true) == 0) ?
                Directories.Instance.StorePath : Path.Combine(Directories.Instance.AppDataPath, subDir);
            return Path.Combine(root, storeName);
        }

        public static string UpgradeVersionFilePath(string storeName)
        {
            return Directories.Instance.GetStoreFilePath(storeName + UPGRADE_VERSION_EXT, false);
        }

        /// <summary>
        /// The upgrade version written for the store, or defaultVersion when none was written.
        /// </summary>
        public static int UpgradeVersion(string storeName, int defaultVersion)
        {
            int version;
            string path = UpgradeVersionFilePath(storeName);
            if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out version))
                return version;
            return defaultVersion;
        }

        public static void WriteUpgradeVersion(string storeName, int version)
        {
            string path = Directories.Instance.GetStoreFilePath(storeName + UPGRADE_VERSION_EXT, true);
            File.WriteAllText(path, version.ToString());
        }
        #endregion

        #region IDisposable
        private bool m_disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_store.Dispose();
                }
                m_disposed = true;
            }
        }
        #endregion
    }
}
