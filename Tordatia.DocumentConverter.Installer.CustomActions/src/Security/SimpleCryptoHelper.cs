using System;
using System.Security.Cryptography;
using System.Text;

namespace Tordatia.Security
{
    /// <summary>
    /// Encrypts secrets that another program on the same machine reads back, with the machine's data
    /// protection (DPAPI, machine scope): no key is held in the code.
    /// </summary>
    public class SimpleCryptoHelper
    {
        /// <summary>
        /// Returns the text encrypted for this machine, Base64 encoded.
        /// </summary>
        public string Encrypt(string text)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }
    }
}
