// Stand-in for the licence cipher, which is not in this tree and whose key is unknown. It always
// refuses: no licence key can be read or made, so the program always runs unlicensed.
using System.Security.Cryptography;

namespace Library.Utils.Cryptography
{
    public static class LicenseEncryptionHelpers
    {
        public static byte[] Encrypt(string licenseText)
        {
            throw new CryptographicException("The licence cipher is not available.");
        }

        public static string Decrypt(byte[] encryptedLicense)
        {
            throw new CryptographicException("The licence cipher is not available.");
        }
    }
}
