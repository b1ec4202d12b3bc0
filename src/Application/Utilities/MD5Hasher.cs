using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace cyvora.Utilities
{
    public class MD5Hasher
    {
        private MD5 md5Hash;
        private static MD5Hasher singleton = null;

        private MD5Hasher() 
        {
            md5Hash = MD5.Create();
        }

        public static MD5Hasher Instance
        {
            get
            {
                // Created lazily and shared, so every caller uses the same MD5 object.
                return singleton ?? (singleton = new MD5Hasher());
            }
        }

        public string GetMd5Hash(string input)
        {

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // Two lowercase hex digits per byte, giving 32 characters for the 16-byte MD5
                // hash.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        public bool VerifyMd5Hash(string input, string hash)
        {
            // Hash the input.
            string hashOfInput = GetMd5Hash(input);

            // Create a StringComparer an comare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // The comparison ignores case, so a hash given in uppercase hex still matches.
            if (0 == comparer.Compare(hashOfInput, hash))
            {
                return true;

            }
            return false;
        }
    }
}
