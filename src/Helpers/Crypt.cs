/*
 * Holds one process-wide AES key and a numeric level in static fields, and offers paired enc/dec
 * helpers that encrypt each kind of favorites value only when the level is high enough: titles
 * from level 2, URLs from 3, folder names from 4, read/now/count numbers from 5, and post lists at
 * any level above 0. Ciphertext is Base64 text from AES-128 in CBC mode with PKCS7 padding.
 * Per-thread values use an IV built from the reversed URL, optionally XORed with a per-field byte
 * so each field gets its own IV. Without a key, enc and dec return their input unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace BelmeTia.Helpers
{
    class Crypt
    {
        /// <summary>
        /// Null means no key is set; enc and dec then return text unchanged whatever cryptLevel
        /// says.
        /// </summary>
        static byte[] keyBytes = null;
        static int cryptLevel = 0;
        /// <summary>
        /// Fixed 16-byte IV used for values not tied to a URL, namely URLs themselves and folder
        /// names.
        /// </summary>
        static byte[] zeroIv = new byte[16];

        /// <summary>
        /// 暗号キーを削除して解除する
        /// </summary>
        public static void removeKey()
        {
            keyBytes = null;
            cryptLevel = 0;
        }

        /// <summary>
        /// 暗号キーを設定する
        /// </summary>
        public static void setKey(int level, string key)
        {
            // An empty key turns encryption off completely, just like removeKey, whatever level is
            // passed.
            if (string.IsNullOrEmpty(key))
            {
                keyBytes = null;
                cryptLevel = 0;
                return;
            }

            cryptLevel = level;

            var keyByte = Encoding.UTF8.GetBytes(key);

            // The key's UTF-8 bytes are cut or padded to exactly 16 bytes: a 20-byte key keeps its
            // first 16 bytes, and a 5-byte key leaves the remaining 11 bytes zero.
            keyBytes = new Byte[16]; // <- 16bytesで固定
            int cpLen = keyByte.Length;

            if (cpLen > keyBytes.Length)
            {
                cpLen = keyBytes.Length;
            }

            Array.Copy(keyByte, keyBytes, cpLen);
        }

        public static string encUrl(string url)
        {
            const int L = 3;

            // The URL is reversed before it is encrypted, so decUrl must decrypt first and reverse
            // afterwards to get the original back.
            if (cryptLevel >= L)
            {
                return Crypt.enc(Crypt.reverse(url), zeroIv);
            }
            else
            {
                return url;
            }
        }

        public static string decUrl(string text)
        {
            const int L = 3;

            if (cryptLevel >= L)
            {
                return Crypt.reverse(Crypt.dec(text, zeroIv));
            }
            else
            {
                return text;
            }
        }

        public static string encTitle(string title, string url)
        {
            const int L = 2;

            if (cryptLevel >= L)
            {
                // The IV comes from the URL, so decTitle must receive the same URL; otherwise
                // decryption fails and the ciphertext is returned as it is.
                return Crypt.enc(title, genIvBytes(reverse(url)));
            }
            else
            {
                return title;
            }
        }

        public static string decTitle(string text, string url)
        {
            const int L = 2;

            if (cryptLevel >= L)
            {
                return Crypt.dec(text, genIvBytes(reverse(url)));
            }
            else
            {
                return text;
            }
        }

        public static string encFolder(string folderName)
        {
            int L = 4;

            if (cryptLevel >= L)
            {
                return Crypt.enc(folderName, zeroIv);
            }
            else
            {
                return folderName;
            }
        }

        public static string decFolder(string text)
        {
            int L = 4;

            if (cryptLevel >= L)
            {
                return Crypt.dec(text, zeroIv);
            }
            else
            {
                return text;
            }
        }

        /// <summary>
        /// XOR bytes applied to the URL-derived IV, so that post lists and the read, now and count
        /// values for one URL each use a different IV.
        /// </summary>
        const int postXorPattern = 0x9a;
        const int readXorPattern = 0x71;
        const int nowXorPattern  = 0xd4;
        const int countXorPattern  = 0x2d;

        public static string encRead(int readNum, string url)
        {
            int L = 5;

            if (cryptLevel >= L)
            {
                // The number is encrypted as its decimal string; decRead gives back that string,
                // not an int.
                return Crypt.enc(Convert.ToString(readNum), xor(genIvBytes(reverse(url)), readXorPattern));
            }
            else
            {
                return Convert.ToString(readNum);
            }
        }

        public static string decRead(string text, string url)
        {
            int L = 5;

            if (cryptLevel >= L)
            {
                return Crypt.dec(text, xor(genIvBytes(reverse(url)), readXorPattern));
            }
            else
            {
                return text;
            }
        }

        public static string encNow(int readNum, string url)
        {
            int L = 5;

            if (cryptLevel >= L)
            {
                return Crypt.enc(Convert.ToString(readNum), xor(genIvBytes(reverse(url)), nowXorPattern));
            }
            else
            {
                return Convert.ToString(readNum);
            }
        }

        public static string decNow(string text, string url)
        {
            int L = 5;

            if (cryptLevel >= L)
            {
                return Crypt.dec(text, xor(genIvBytes(reverse(url)), nowXorPattern));
            }
            else
            {
                return text;
            }
        }

        public static string encCount(int readNum, string url)
        {
            int L = 5;

            if (cryptLevel >= L)
            {
                return Crypt.enc(Convert.ToString(readNum), xor(genIvBytes(reverse(url)), countXorPattern));
            }
            else
            {
                return Convert.ToString(readNum);
            }
        }

        public static string decCount(string text, string url)
        {
            int L = 5;

            if (cryptLevel >= L)
            {
                return Crypt.dec(text, xor(genIvBytes(reverse(url)), countXorPattern));
            }
            else
            {
                return text;
            }
        }

        /// <summary>
        /// Unlike the other helpers, this one encrypts whenever the level is above 0. Each post
        /// number is encrypted separately with the same IV, and the results are joined by commas,
        /// which never occur in Base64 text. For example, at level 0 the list 3, 5 becomes "3,5".
        /// </summary>
        public static string encPosts(List<int> posts, string url)
        {
            if (posts == null)
            {
                return "";
            }

            var parts = new List<string>();

            byte[] iv = xor(genIvBytes(reverse(url)), postXorPattern);

            foreach (var post in posts)
            {
                parts.Add((cryptLevel > 0) ?
                    Crypt.enc(Convert.ToString(post), iv) :
                    Convert.ToString(post));
            }

            return string.Join(",", parts);
        }

        public static IEnumerable<int> decPosts(string postsStr, string url)
        {
            if (postsStr == null)
            {
                return Enumerable.Empty<int>();
            }

            // Parts that do not parse as integers after decryption are dropped rather than raising
            // an error. This includes the single empty part produced by an empty string, so an
            // empty string yields an empty list.
            var parts = postsStr.Split(',');

            var posts = new List<int>();

            byte[] iv = xor(genIvBytes(reverse(url)), postXorPattern);

            foreach (var part in parts)
            {
                string text = part;
                if (cryptLevel > 0)
                {
                    text = Crypt.dec(part, iv);
                }
                int post;
                if (int.TryParse(text, out post))
                {
                    posts.Add(post);
                }
            }
            return posts;
        }

        /// <summary>
        /// Changes the given array in place and returns that same array; every caller passes a
        /// fresh array from genIvBytes.
        /// </summary>
        static byte[] xor(byte[] bytes, byte pattern)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(bytes[i] ^ pattern);
            }
            return bytes;
        }

        static byte[] genIvBytes(string str)
        {
            var ivByte = System.Text.Encoding.UTF8.GetBytes(str);

            var iv = new Byte[16]; // <- 16bytesで固定
            int cpLen = ivByte.Length;

            if (cpLen > iv.Length)
            {
                cpLen = iv.Length;
            }

            Array.Copy(ivByte, iv, cpLen);

            return iv;
        }

        static string reverse(string str)
        {
            // Null is returned as null; otherwise the string is reversed one UTF-16 code unit at a
            // time.
            if (str == null) { return str; }

            var revStr = new StringBuilder();

            for (int i = str.Length - 1; i >= 0; i--)
            {
                revStr.Append(str[i]);
            }

            return revStr.ToString();
        }

        /// <summary>
        /// decrypts string
        /// </summary>
        /// <param name="textToDecrypt">対象文字</param>
        public static string dec(string textToDecrypt, byte[] ivBytes)
        {
            // Null gives an empty string. Text that is not Base64, or that fails to decrypt under
            // the current key and IV, is returned unchanged, so plain values stored at a lower
            // level still read back.
            if (textToDecrypt == null) { return ""; }
            if (keyBytes == null) { return textToDecrypt; }

            var aesCsp = new AesCryptoServiceProvider();
            aesCsp.Mode = CipherMode.CBC;
            aesCsp.Padding = PaddingMode.PKCS7;
            aesCsp.KeySize = 128;
            aesCsp.BlockSize = 128;
            aesCsp.IV = ivBytes; // 16bytes固定
            aesCsp.Key = keyBytes;

            byte[] decBuffer;
            try
            {
                decBuffer = Convert.FromBase64String(textToDecrypt);
            }
            catch (FormatException)
            {
                return textToDecrypt;
            }
            try
            {
                var resultBytes = aesCsp.CreateDecryptor().TransformFinalBlock(decBuffer, 0, decBuffer.Length);
                return System.Text.Encoding.UTF8.GetString(resultBytes);
            }
            catch {}

            return textToDecrypt;
        }

        /// <summary>
        /// encrypts string
        /// </summary>
        /// <param name="textToEncrypt">対象文字</param>
        public static string enc(string textToEncrypt, byte[] ivBytes)
        {
            if (textToEncrypt == null) { return ""; }
            // A direct call to enc with no key set returns the text unchanged.
            if (keyBytes == null) { return textToEncrypt; }

            var aesCsp = new AesCryptoServiceProvider();
            aesCsp.Mode = CipherMode.CBC;
            aesCsp.Padding = PaddingMode.PKCS7;
            aesCsp.KeySize = 128;
            aesCsp.BlockSize = 128;
            aesCsp.IV = ivBytes; // 16bytes固定
            aesCsp.Key = keyBytes;

            
            byte[] encBuffer = System.Text.Encoding.UTF8.GetBytes(textToEncrypt);

            // Encodes the text as UTF-8, encrypts it in a single final-block call and returns it
            // as Base64, which is the form dec expects.
            return Convert.ToBase64String(
                aesCsp.CreateEncryptor().TransformFinalBlock(encBuffer, 0, encBuffer.Length));
        }       
    }
}
