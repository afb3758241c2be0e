/*
 * Static facade over a pluggable cryptography implementation. Once the Common Module reports
 * itself authenticated, Init creates the .NET implementation, which hands back the interfaces kept
 * in the three static fields. Most wrappers call Validate first, which throws unless all three are
 * set, then forward their arguments and return the implementation's int status unchanged, with out
 * parameters filled by the implementation. Shutdown releases the implementation and clears the
 * fields, so Init must run again before further use. The nested File class does the same for file
 * operations and adds overloads that encode text and fetch the public key embedded in the
 * resources.
 */
using System;

namespace DALTALIX
{

    #region Class: Secure
    /// <summary>
    /// Wrapper class that holds all secure/cryptography functions in to one requested from an executable.
    /// </summary>
    public class Secure
    {
        #region Constants
        /// <summary>
        /// Length in bytes of a 256-bit AES key (32 × 8 = 256).
        /// </summary>
        public const int AES_KEY_BYTES = 32;
        public const int KEY_SIZE = 16;
        /// <summary>
        /// Digest lengths in bytes: SHA-1 produces 160 bits (20 bytes) and SHA-256 produces 256
        /// bits (32 bytes).
        /// </summary>
        public const int SHA1_HASH_SIZE = 20;
        public const int SHA256_HASH_SIZE = 32;
        public const uint ZESM_HASHTYPE_MD5 = 0x8003;

        public const uint ZESM_HASHTYPE_SHA1 = 0x8004;

        // library linkage choices - don't use bit positions for more flexibility in the future.
        // desired library configuration - entries must be unique
        public const int LOAD_NICI = 0x01;
        /// <summary>
        /// Each load flag is a distinct bit, so flags can be OR-ed together for Init(int), which
        /// tests them with a bitwise AND.
        /// </summary>
        public const int LOAD_STSECURE = 0x02;
        public const int LOAD_DOT_NET = 0x04;
        public const int LOAD_DOT_NET2 = 0x08;
        public const int LOAD_CPP = 0x10;
        #endregion

        #region Member Variables
        /// <summary>
        /// Process-wide state: Init sets all three together, Shutdown or a new Init clears all
        /// three together, and Validate checks all three together.
        /// </summary>
        private static ISecureInit initInterface = null;
        private static ISecure secureInterface = null;
        private static ISecureFile fileInterface = null;
        #endregion

        #region Methods

        /// <summary>
        /// Returns the public key embedded in the resources as a string.
        /// </summary>
        /// <returns>a string representing the public key</returns>
        public static string PublicKey()
        {
            // The resource is cast to byte[] and decoded as ASCII, so a resource of any other type
            // throws InvalidCastException, and bytes above 0x7F decode as '?'.
            byte[] pkey = (byte[])ResourceMgmt.GetObject("Public_Key");
            return System.Text.Encoding.ASCII.GetString(pkey);
        }

        #region  ISecure
        /// <summary>
        /// Validate throws ArgumentException until Init has succeeded; after that the
        /// implementation fills KeyString and its status is returned.
        /// </summary>
        public static int GenerateNewKey(out string KeyString)
        {
            Validate();
            return secureInterface.GenerateNewKey(out KeyString);
        }

        public static int CreateOverrideKey(string UserID, string AdminPwd, string Expiration, out string UserOverrideKey)
        {
            Validate();
            return secureInterface.CreateOverrideKey(UserID, AdminPwd, Expiration, out UserOverrideKey);
        }
        #endregion

        #region AES Encryption with FIPS 197 certified software
        /// <summary>
        /// Passes both arrays straight to the implementation and returns its status code.
        /// </summary>
        public static int BufferStreamEncryption(byte[] Array, byte[] Data)
        {
            return secureInterface.BufferStreamEncryption(Array, Data);
        }

        public static int BufferStreamDecryption(byte[] Array, byte[] Data)
        {
            Validate();
            return secureInterface.BufferStreamDecryption(Array, Data);
        }

        /// <summary>
        /// The three-array overloads pass all key material through unchanged. The Offset/Len
        /// variants below also hand the range to the implementation, and no range check is done
        /// here.
        /// </summary>
        public static int BufferStreamEncryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data)
        {
            Validate();
            return secureInterface.BufferStreamEncryption(Array1, Array2, Array3, Data);
        }

        public static int BufferStreamEncryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data, Int32 Offset, Int32 Len)
        {
            Validate();
            return secureInterface.BufferStreamEncryption(Array1, Array2, Array3, Data, Offset, Len);
        }

        public static int BufferStreamDecryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data)
        {
            Validate();
            return secureInterface.BufferStreamDecryption(Array1, Array2, Array3, Data);
        }

        public static int BufferStreamDecryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data, Int32 Offset, Int32 Len)
        {
            Validate();
            return secureInterface.BufferStreamDecryption(Array1, Array2, Array3, Data, Offset, Len);
        }

        /// <summary>
        /// Key, IV and clear text go to the implementation as given; CipherText is whatever the
        /// implementation assigns, and the int result is its status.
        /// </summary>
        public static int AESEncryption(byte[] Keybytes, byte[] IVbytes, byte[] ClearText, out byte[] CipherText)
        {
            Validate();
            return secureInterface.AESEncryption(Keybytes, IVbytes, ClearText, out CipherText);
        }

        public static int AESDecryption(byte[] KeyBytes, byte[] IVbytes, byte[] CipherText, out byte[] ClearText)
        {
            Validate();
            return secureInterface.AESDecryption(KeyBytes, IVbytes, CipherText, out ClearText);
        }
        #endregion

        #region Buffer Hash functions
        /// <summary>
        /// The hash helpers forward to the loaded implementation and return the digest through
        /// Hash.
        /// </summary>
        public static int GetBufferHash(byte[] Buffer, out byte[] Hash)
        {
            return secureInterface.GetBufferHash(Buffer, out Hash);
        }

        public static int GetBufferHash(byte[] Buffer, Int32 Offset, Int32 Len, out byte[] Hash)
        {
            return secureInterface.GetBufferHash(Buffer, Offset, Len, out Hash);
        }

        public static int GetBufferHash256(byte[] Buffer, out byte[] Hash)
        {
            return secureInterface.GetBufferHash256(Buffer, out Hash);
        }
        
        #endregion

        #region hash
        /// <summary>
        /// Incremental hashing has a fixed order. InitHash yields Handle and Context, each
        /// UpdateHash call takes that same pair with the next chunk of data, and FinalizeHash takes
        /// the pair once more to produce the digest. HashType is passed through unchanged.
        /// </summary>
        public static int InitHash(UInt32 HashType, out IntPtr Handle, out IntPtr Context)
        {
            Validate();
            return secureInterface.InitHash(HashType, out Handle, out Context);
        }

        public static int UpdateHash(IntPtr Hash, IntPtr Context, byte[] Data)
        {
            return secureInterface.UpdateHash(Hash, Context, Data);
        }

        public static int FinalizeHash(IntPtr Handle, IntPtr Context, out byte[] Hash)
        {
            Validate();
            return secureInterface.FinalizeHash(Handle, Context, out Hash);
        }
        #endregion
        #region RSA
        /// <summary>
        /// The RSA file methods take paths and leave all file reading and writing to the
        /// implementation; the byte-array overloads below work in memory instead.
        /// </summary>
        public static int CreateRSAKeys(String PrivateKeyFile, String PublicKeyFile)
        {
            Validate();
            return secureInterface.CreateRSAKeys(PrivateKeyFile, PublicKeyFile);
        }
        public static int VerifyRSAFileSignature(String PublicKeyFile, String FileToVerify, String SignatureFile)
        {
            Validate();
            return secureInterface.VerifyRSAFileSignature(PublicKeyFile, FileToVerify, SignatureFile);
        }

        public static int VerifyRSASignature(byte[] Hex8PublicKey, byte[] Message, byte[] Signature)
        {
            Validate();
            return secureInterface.VerifyRSASignature(Hex8PublicKey, Message, Signature);
        }

        public static int CreateRSAFileSignature(String PrivateKeyFile, String FileToSign, String SignatureFile)
        {
            Validate();
            return secureInterface.CreateRSAFileSignature(PrivateKeyFile, FileToSign, SignatureFile);
        }

        public static int CreateRSASignature(byte[] PrivateKey, byte[] Message, out byte[] Hex8Signature)
        {
            Validate();
            return secureInterface.CreateRSASignature(PrivateKey, Message, out Hex8Signature);
        }

        /// <summary>
        /// CreateChallengeResponse returns both a Challenge and a Response from a public key file,
        /// while GetResponseFromChallenge derives a Response for a given Challenge from a private
        /// key file.
        /// </summary>
        public static int CreateChallengeResponse(String PublicKeyFile, out String Challenge, out String Response)
        {
            Validate();
            return secureInterface.CreateChallengeResponse(PublicKeyFile, out Challenge, out Response);
        }

        public static int GetResponseFromChallenge(String PrivateKeyFile, String Challenge, out String Response)
        {
            Validate();
            return secureInterface.GetResponseFromChallenge(PrivateKeyFile, Challenge, out Response);
        }
        #endregion

        #region Buffer Encryption
        /// <summary>
        /// Each buffer encryption and decryption overload passes NamePrefix along with the data;
        /// GetEncryptedResourceString uses ResourceMgmt.STD_KEY_PHRASE as that prefix. The String
        /// and byte[] overloads differ only in the type handed to or returned from the
        /// implementation.
        /// </summary>
        public static int BufferEncryption(String NamePrefix, String ClearText, out byte[] CipherText)
        {
            Validate();
            return secureInterface.BufferEncryption(NamePrefix, ClearText, out CipherText);
        }

        public static int BufferEncryption(String NamePrefix, byte[] ClearData, out byte[] CipherText)
        {
            Validate();
            return secureInterface.BufferEncryption(NamePrefix, ClearData, out CipherText);
        }

        /// <summary>
        /// The B-suffixed methods forward to their own separately named implementation members, not
        /// to the non-B ones.
        /// </summary>
        public static int BufferEncryptionB(String NamePrefix, String ClearText, out byte[] CipherText)
        {
            Validate();
            return secureInterface.BufferEncryptionB(NamePrefix, ClearText, out CipherText);
        }

        public static int BufferEncryptionB(String NamePrefix, byte[] ClearData, out byte[] CipherText)
        {
            Validate();
            return secureInterface.BufferEncryptionB(NamePrefix, ClearData, out CipherText);
        }

        public static int BufferDecryption(String NamePrefix, byte[] CipherText, out String ClearText)
        {
            Validate();
            return secureInterface.BufferDecryption(NamePrefix, CipherText, out ClearText);
        }

        public static int BufferDecryption(String NamePrefix, byte[] CipherText, out byte[] ClearText)
        {
            Validate();
            return secureInterface.BufferDecryption(NamePrefix, CipherText, out ClearText);
        }

        public static int BufferDecryptionB(String NamePrefix, byte[] CipherText, out String ClearText)
        {
            Validate();
            return secureInterface.BufferDecryptionB(NamePrefix, CipherText, out ClearText);
        }

        public static int BufferDecryptionB(String NamePrefix, byte[] CipherText, out byte[] ClearText)
        {
            Validate();
            return secureInterface.BufferDecryptionB(NamePrefix, CipherText, out ClearText);
        }
        #endregion
        #region License 

        /// <summary>
        /// The license helpers pass the expiration and name as strings; GetLicenseData returns them
        /// through out parameters.
        /// </summary>
        public static int GenerateLicense(String ExpireDate, String Name, out String License)
        {
            Validate();
            return secureInterface.GenerateLicense(ExpireDate, Name, out License);
        }

        public static int GetLicenseData(String License, out String Name, out String Expiration)
        {
            Validate();
            return secureInterface.GetLicenseData(License, out Name, out Expiration);
        }

        /// <summary>
        /// The key string and data are passed as given; the String overloads leave conversion
        /// between text and bytes to the implementation.
        /// </summary>
        public static int EncryptWithPublicKey(String Hex16PublicKey, byte[] ClearText, out byte[] CipherText)
        {
            Validate();
            return secureInterface.EncryptWithPublicKey(Hex16PublicKey, ClearText, out CipherText);
        }

        public static int EncryptStringWithPublicKey(String Hex16PublicKey, String ClearTextString, out byte[] CipherText)
        {
            Validate();
            return secureInterface.EncryptStringWithPublicKey(Hex16PublicKey, ClearTextString, out CipherText);
        }

        public static int DecryptWithPrivateKey(String Hex16PrivateKey, byte[] CipherText, out byte[] ClearText)
        {
            Validate();
            return secureInterface.DecryptWithPrivateKey(Hex16PrivateKey, CipherText, out ClearText);
        }

        public static int DecryptStringWithPrivateKey(String Hex16PrivateKey, byte[] CipherText, out String ClearTextString)
        {
            Validate();
            return secureInterface.DecryptStringWithPrivateKey(Hex16PrivateKey, CipherText, out ClearTextString);
        }

        /// <summary>
        /// The password goes to the implementation, which returns both Key and Hash through out
        /// parameters.
        /// </summary>
        public static int DeriveKeyAndHash(String Password, out byte[] Key, out byte[] Hash)
        {
            Validate();
            return secureInterface.DeriveKeyAndHash(Password, out Key, out Hash);
        }
        #endregion Licensing
        #endregion

        #region Class SecureFile
        /// <summary>
        /// Nested static helpers for encrypted file I/O. They forward to fileInterface, and the
        /// overloads without a key argument read the "Public_Key" resource themselves.
        /// </summary>
        public class File
        {
            /// <summary>
            /// Validate runs first, so these calls throw ArgumentException until Secure.Init has
            /// succeeded.
            /// </summary>
            public static int Write(String File, String Password, String Text)
            {
                Validate();
                return fileInterface.Write(File, Password, Text);
            }

            public static int Read(String File, String Password, out String Text)
            {
                Validate();
                return fileInterface.Read(File, Password, out Text);
            }

            public static int WriteEncrypted(bool FirstBlock, string Password, bool WrapPassword,
                String DestFileName, String PublicKey, byte[] Data)
            {
                Validate();
                return fileInterface.WriteEncrypted(FirstBlock, Password, WrapPassword, DestFileName, PublicKey, Data);
            }

            public static int WriteEncrypted(bool FirstBlock, string Password, bool WrapPassword,
                String DestFileName, String PublicKey, string Text)
            {
                // Encoding.Unicode is UTF-16 little-endian, two bytes per character here, so "AB"
                // becomes 4 bytes; the byte overload then runs Validate and forwards the call.
                byte[] ba = System.Text.Encoding.Unicode.GetBytes(Text);
                return WriteEncrypted(FirstBlock, Password, WrapPassword, DestFileName, PublicKey, ba);
            }

            public static int Encrypt(String Password, bool WrapPassword, String SrcFileName, String PublicKey, String DestFileName)
            {
                // Forwards straight to fileInterface with the caller's public key.
                return fileInterface.Encrypt(Password, WrapPassword, SrcFileName, PublicKey, DestFileName);
            }

            public static int Encrypt(String Password, bool WrapPassword, String SrcFileName, String DestFileName)
            {
                //fetch the embedded public key.
                byte[] pkey = (byte[])ResourceMgmt.GetObject("Public_Key");
                // Decodes the embedded key as ASCII, as PublicKey() does, and the explicit-key
                // overload then does the encryption.
                string puk = System.Text.Encoding.ASCII.GetString(pkey);
                
                return Encrypt(Password, WrapPassword, SrcFileName, puk, DestFileName);
            }

            /// <summary>
            /// PrivateKey is passed through as given.
            /// </summary>
            public static int Decrypt(String Password, String SrcFileName, String PrivateKey, String DestFileName)
            {
                Validate();
                return fileInterface.Decrypt(Password, SrcFileName, PrivateKey, DestFileName);
            }

            /// <summary>
            /// WriteWithPublicKey Unicode encodes the data in Text, and writes it
            /// out to the file using the embedded public key.
            /// 
            /// -> use this function only for textual data. For binary data, use
            /// the overload taking in byte[] data as input, to avoid issues with 
            /// wrong encoding of the data before the encrypted file is written out.
            /// </summary>
            /// <param name="File"></param>
            /// <param name="Text"></param>
            /// <returns></returns>
            public static int WriteWithPublicKey(String File, String Text)
            {
                //fetch the embedded public key.
                byte[] pkey = (byte[])ResourceMgmt.GetObject("Public_Key");
                string puk = System.Text.Encoding.ASCII.GetString(pkey);

                // FirstBlock true, a null password and WrapPassword true are fixed here. Because
                // Text is a string, this reaches the string overload of WriteEncrypted, so the
                // file holds UTF-16 bytes.
                return WriteEncrypted(true, (string)null, true, File, puk, Text);
            }

            /// <summary>
            /// WriteUTF8WithPublicKey encodes the data in Text, and writes it
            /// out to the file using the embedded public key.
            /// 
            /// -> use this function only for textual data. For binary data, use
            /// the overload taking in byte[] data as input, to avoid issues with 
            /// wrong encoding of the data before the encrypted file is written out.
            /// </summary>
            /// <param name="File"></param>
            /// <param name="Text"></param>
            /// <returns></returns>
            public static int WriteUTF8WithPublicKey(String File, String Text)
            {
                // UTF-8 gives one byte per ASCII character, so "AB" becomes 2 bytes rather than
                // the 4 of the UTF-16 path, and GetBytes adds no byte order mark. Handing the
                // bytes to the byte[] overload prevents a second encoding.
                byte[] bData = new System.Text.UTF8Encoding().GetBytes(Text);
                return WriteWithPublicKey(File, bData);
            }

            /// <summary>
            /// WriteWithPublicKey writes the data out to the file
            /// using the embedded public key.
            /// 
            /// use this function when writing out encrypted binary data.
            /// </summary>
            /// <param name="File"></param>
            /// <param name="data"></param>
            /// <returns></returns>
            public static int WriteWithPublicKey(String File, byte[] data)
            {              
                //fetch the embedded public key.
                byte[] pkey = (byte[])ResourceMgmt.GetObject("Public_Key");
                string puk = System.Text.Encoding.ASCII.GetString(pkey);

                // The data is written as given, with the same fixed FirstBlock, password and
                // WrapPassword arguments as the text overload.
                return WriteEncrypted(true, (string)null, true, File, puk, data);
            }
        }
        #endregion
        #region Common Functions
        public static int Init(int flags, out String message)
        {
            int status = Error.S_FALSE;
            // Authentication is checked before any field changes, so an unauthenticated call
            // throws ArgumentException and leaves an earlier initialization in place.
            if (DALTALIX.Auth.CommonModule.Instance.IsAuthenticated() == false)
                throw new ArgumentException("Secure: Common Module is not authenticated");
            message = string.Empty;
            // All three interfaces are cleared first. If loading fails or no handled flag is set,
            // Validate keeps throwing until a later Init succeeds.
            secureInterface = null;                                            // in case we don't find good executable
            fileInterface = null;
            initInterface = null;
            
            // Example: flags 0x14 (LOAD_DOT_NET | LOAD_CPP) gives 0x14 & 0x04 = 0x04, so the .NET
            // implementation is loaded; flags 0x10 alone gives 0, nothing is loaded and S_FALSE is
            // returned.
            if (initInterface == null && (flags & LOAD_DOT_NET) != 0)
            {

                // surprise!! I'm just doing pofo Net, no interface around it...yet, maybe never since it will always be the same
                initInterface = new SecureImpl.Net();
                String message1 = String.Empty;
                // The implementation's Init fills secureInterface and fileInterface through its
                // out parameters and returns the status passed back to the caller.
                status = initInterface.Init(out message1, out secureInterface, out fileInterface);
                if (status != Error.S_OK)
                {
                    // On a status other than S_OK, initInterface is dropped so Validate throws,
                    // and the implementation's message is passed out; on success message stays
                    // empty.
                    initInterface = null;
                    if (String.IsNullOrEmpty(message))      // if not error
                        message = message1;              // save this message
                }
            }
            return (status);
        }

        public static int Init(out String message)
        {
            // Uses only the .NET implementation flag.
            return Init(LOAD_DOT_NET, out message);
        }

        public static int Shutdown()
        {
            Validate();
            // The implementation's Shutdown status is returned, and the fields are cleared
            // whatever that status is.
            int state = initInterface.Shutdown();
            initInterface = null;
            secureInterface = null;
            fileInterface = null;
            return (state);
        }

        public static int LibraryVersion(out String verString, out String serialNumber)
        {
            Validate();
            // The library and file-list queries go to initInterface and also need a successful
            // Init.
            return initInterface.LibraryVersion(out verString, out serialNumber);
        }

        public static String[] AppFileList()
        {
            Validate();
            return initInterface.AppFileList();
        }

        public static String[] DependentAppFileList()
        {
            Validate();
            return initInterface.DependentAppFileList();
        }

        public static String[] DependentOSFileList()
        {
            Validate();
            return initInterface.DependentOSFileList();
        }
        private static void Validate()
        {
            // All three must be set; a null in any of them means Init has not succeeded or
            // Shutdown has run.
            if (initInterface == null || secureInterface == null || fileInterface == null)
                throw new ArgumentException("Secure: Common Module is not initialized");
        }
        
        /// <summary>
        /// This method retrieves a client's app specific string/strings from their resources.cs and
        /// decrypts it. The client could've also used the Init_Key_Phrase to encrypt it.
        /// </summary>
        /// <param name="Name">Name of the client supplied encrypted resource string</param>
        /// <returns>The decrypted string OR "" if there was an error</returns>
        public static string GetEncryptedResourceString(string Name)
        {
            string returnData = null;

            try
            {

                // A missing resource returns "" without any decryption being tried.
                object Data = DALTALIX.ResourceMgmt.GetObject(Name);
                if (Data == null)
                    return ("");

                byte[] bData = (byte[])Data;

                // BufferDecryption calls Validate, so before Init it throws; the catch below turns
                // that, a failed cast, or any other exception into "".
                Int32 decryptStatus = BufferDecryption(DALTALIX.ResourceMgmt.STD_KEY_PHRASE, bData, out returnData);               
                if (decryptStatus != 0) // 0 == S_OK
                    return ("");
            }
            catch
            {
                return ("");
            }
            return returnData.Substring(1); // the BOM char of +1 encoding was stripped out earlier and wasn't always stripped out, ditch that extra character
        }
        #endregion
    }
    #endregion
}
