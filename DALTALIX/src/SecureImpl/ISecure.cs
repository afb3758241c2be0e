/*
 * The key, hash, AES, buffer, RSA and licence functions of the secure library. Secure holds one
 * implementation (SecureImpl.Net) that Secure.Init obtains through ISecureInit, and forwards each of
 * its static calls to it. Every method returns 0 on success or an error code.
 */
using System;

namespace DALTALIX
{
    public interface ISecure
    {
        #region Keys
        int GenerateNewKey(out string KeyString);
        int CreateOverrideKey(string UserID, string AdminPwd, string Date, out string UserOverrideKey);
        int DeriveKeyAndHash(string Password, out byte[] Key, out byte[] Hash);
        #endregion

        #region AES
        int BufferStreamEncryption(byte[] Array, byte[] Data);
        int BufferStreamEncryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data);
        int BufferStreamEncryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data, int Offset, int Len);
        int BufferStreamDecryption(byte[] Array, byte[] Data);
        int BufferStreamDecryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data);
        int BufferStreamDecryption(byte[] Array1, byte[] Array2, byte[] Array3, byte[] Data, int Offset, int Len);
        int AESEncryption(byte[] Key, byte[] IV, byte[] ClearText, out byte[] CipherText);
        int AESDecryption(byte[] Key, byte[] IV, byte[] CipherText, out byte[] ClearText);
        #endregion

        #region Hash
        int GetBufferHash(byte[] Buffer, out byte[] Hash);
        int GetBufferHash(byte[] Buffer, int Offset, int Len, out byte[] Hash);
        int GetBufferHash256(byte[] Buffer, out byte[] Hash);
        int InitHash(uint HashType, out IntPtr Handle, out IntPtr Context);
        int UpdateHash(IntPtr Handle, IntPtr Context, byte[] Data);
        int FinalizeHash(IntPtr Handle, IntPtr Context, out byte[] Hash);
        #endregion

        #region RSA
        int CreateRSAKeys(string PrivateKeyFile, string PublicKeyFile);
        int VerifyRSAFileSignature(string PublicKeyFile, string FileToVerify, string SignatureFile);
        int VerifyRSASignature(byte[] Hex8PublicKey, byte[] Message, byte[] Hex8Signature);
        int CreateRSAFileSignature(string PrivateKeyFile, string FileToSign, string SignatureFile);
        int CreateRSASignature(byte[] Hex8PrivateKey, byte[] Message, out byte[] Hex8Signature);
        int CreateChallengeResponse(string PublicKeyFile, out string Challenge, out string Response);
        int GetResponseFromChallenge(string PrivateKeyFile, string Challenge, out string Response);
        #endregion

        #region Buffer encryption
        int BufferEncryption(string Password, string ClearTextString, out byte[] CipherText);
        int BufferEncryption(string Password, byte[] ClearText, out byte[] CipherText);
        int BufferEncryptionB(string Password, string ClearTextString, out byte[] CipherText);
        int BufferEncryptionB(string Password, byte[] ClearText, out byte[] CipherText);
        int BufferDecryption(string Password, byte[] CipherText, out string ClearTextString);
        int BufferDecryption(string Password, byte[] CipherText, out byte[] ClearText);
        int BufferDecryptionB(string Password, byte[] CipherText, out string ClearTextString);
        int BufferDecryptionB(string Password, byte[] CipherText, out byte[] ClearText);
        #endregion

        #region Licence and public key
        int GenerateLicense(string ExpireDate, string Name, out string License);
        int GetLicenseData(string License, out string Name, out string Expiration);
        int EncryptWithPublicKey(string Hex16PublicKey, byte[] ClearData, out byte[] CipherText);
        int EncryptStringWithPublicKey(string Hex16PublicKey, string ClearTextString, out byte[] CipherText);
        int DecryptWithPrivateKey(string Hex16PrivateKey, byte[] CipherText, out byte[] ClearText);
        int DecryptStringWithPrivateKey(string Hex16PrivateKey, byte[] CipherText, out string ClearTextString);
        #endregion
    }
}
