using System;
using System.Security.Cryptography;
using System.Text;

namespace Library.Utils
{
    public static class GUIDHelper
    {
        /// <summary>
        /// The same text always gives the same id: the MD5 hash of its UTF-8 bytes.
        /// </summary>
        public static Guid GetGUIDFromString(string text)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
