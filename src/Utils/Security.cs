/*
 * Encrypts and decrypts strings with the Windows data protection API for the current user, and
 * converts strings to and from SecureString.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace CefSharpShared.Utils
{
    public static class Security
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; decryption needs the same bytes.
        /// </summary>
        private static byte[] Entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");

        public static string EncryptString(string input)
        {
            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(input ?? throw new ArgumentNullException("String cannot be null.")),
                Entropy,
                DataProtectionScope.CurrentUser);
            // Text is encoded as UTF-16 before protection, and the result is returned as Base64.
            return Convert.ToBase64String(encryptedData);
        }

        public static string DecryptString(string encryptedData)
        {
            // Throws for null, for text that is not Base64, or for data protected by another user
            // or with other entropy.
            byte[] decryptedData = ProtectedData.Unprotect(
                Convert.FromBase64String(encryptedData ?? throw new ArgumentNullException("String cannot be null.")),
                Entropy,
                DataProtectionScope.CurrentUser);
            return Encoding.Unicode.GetString(decryptedData);
        }

        public static SecureString ToSecureString(string input)
        {
            var ret = new SecureString();
            foreach (char c in input)
            {
                ret.AppendChar(c);
            }

            // Making it read-only stops later appends. A null input throws when it is enumerated.
            ret.MakeReadOnly();

            return ret;
        }

        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            IntPtr ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // The unmanaged BSTR copy is zeroed and freed even if the conversion throws.
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }

    }
}
