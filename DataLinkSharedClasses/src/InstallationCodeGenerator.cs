using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DataLinkSharedClasses
{
    /// <summary>
    /// Makes this machine's installation code. It is made afresh wherever it is needed and compared with
    /// the stored one, so it is the same on every call on one machine.
    /// </summary>
    public static class InstallationCodeGenerator
    {
        public static string Value()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
                return new Guid(hash.Take(16).ToArray()).ToString();
            }
        }
    }
}
