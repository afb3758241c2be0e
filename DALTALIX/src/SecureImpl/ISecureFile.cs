/*
 * The file functions of the secure library, reached through Secure.File: password-protected
 * text files, and files encrypted with a public key (written block by block, or whole).
 */
namespace DALTALIX
{
    public interface ISecureFile
    {
        int Write(string File, string Password, string Text);
        int Read(string File, string Password, out string Text);
        int WriteEncrypted(bool FirstBlock, string Password, bool WrapPassword, string DestFileName, string HexPublicKey, byte[] Data);
        int Encrypt(string Password, bool WrapPassword, string SrcFileName, string PublicKey, string DestFileName);
        int Decrypt(string Password, string SrcFileName, string HexEncryptedPrivateKey, string DestFileName);
    }
}
