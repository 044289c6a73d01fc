using System;
using System.Text;
using System.Security.Cryptography;


namespace Middleware.Common
{

    public class EncryptionTools
    {
        /// <summary>
        /// Lowercase hex of the MD5 of the UTF-8 bytes, always 32 characters.
        /// </summary>
        public static string GetMd5Hash(string input)
        {


            using (MD5 md5Hash = MD5.Create())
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
                    sBuilder.Append(data[i].ToString("x2"));
                }

                // Return the hexadecimal string.
                return sBuilder.ToString();
            }
        }

        /// <summary>
        /// Emits uppercase hex ("X2"), unlike the string overload. Results from the two overloads
        /// match only when compared case-insensitively.
        /// </summary>
        public static string GetMd5Hash(byte[] input)
        {
            StringBuilder sb = new StringBuilder();

            using (MD5 md5 = MD5.Create())
            {
                foreach (byte b in md5.ComputeHash(input))
                {
                    sb.Append(string.Format("{0:X2}", b));
                }
            }

            return sb.ToString();
        }

    }
}
