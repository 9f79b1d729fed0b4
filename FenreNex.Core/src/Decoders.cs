/*
 * Turns strings into DES ciphertext carried as Base64 and back, using one key and IV held by the
 * class. It also undoes the transfer encodings of mail bodies. GetEncoding reads an encoding
 * descriptor and yields a BodyEncoding. Decode takes that value and either passes the text through
 * or applies Base64 or quoted-printable decoding. Both text decoders read the decoded bytes as
 * UTF-8.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace FenreNex.Core
{
    static class Decoders
    {
        /// <summary>
        /// Shared by Encrypt and Decrypt; a value decrypts correctly only with the same IV and key
        /// that encrypted it.
        /// </summary>
        private static byte[] iv = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
        /// <summary>
        /// Only the first eight characters are used, so this needs at least eight, and they must
        /// give exactly eight UTF-8 bytes because DES takes an 8-byte key; otherwise Substring or
        /// the DES provider throws.
        /// </summary>
        private static string key = "YOUR_KEY";

        /// <summary>
        /// Takes Base64 text produced by Encrypt with the same key. Malformed Base64 throws
        /// FormatException, and a wrong key normally fails the padding check with a
        /// CryptographicException.
        /// </summary>
        public static string Decrypt(string str)
        {
            return Decrypt(str, key);
        }

        public static string Encrypt(string strText)
        {
            return Encrypt(strText, key);
        }

        /// <summary>
        /// Decrypt given string with key.
        /// </summary>
        private static string Decrypt(String strText, string strKey)
        {
            byte[] byKey = System.Text.Encoding.UTF8.GetBytes(strKey.Substring(0, 8));
            var des = new DESCryptoServiceProvider();
            byte[] inputByteArray = Convert.FromBase64String(strText);

            var ms = new System.IO.MemoryStream();
            var cs = new CryptoStream(ms, des.CreateDecryptor(byKey, iv), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock pushes the last block through the transform and checks and strips
            // the padding. Without it the tail of the plaintext stays inside the transform and the
            // result is cut short.
            cs.FlushFinalBlock();
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Encrypt given string with key.
        /// </summary>
        private static string Encrypt(String strText, string strKey)
        {
            byte[] byKey = System.Text.Encoding.UTF8.GetBytes(strKey.Substring(0, 8));
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] inputByteArray = System.Text.Encoding.UTF8.GetBytes(strText);

            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(byKey, iv), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // Output is padded up to whole 8-byte blocks. "hello" is 5 UTF-8 bytes, encrypts to 8
            // bytes and comes out as 12 Base64 characters; an 8-byte input gains a full padding
            // block and yields 16 bytes.
            cs.FlushFinalBlock();
            return Convert.ToBase64String(ms.ToArray());
        }

        public static BodyEncoding GetEncoding(string encodedDescriptor)
        {
            string[] encodedParts = encodedDescriptor.Split(StringResources.tokenDelims, StringSplitOptions.RemoveEmptyEntries);
            // Only a descriptor that splits into exactly two non-empty parts is examined. Its
            // second part is compared case-sensitively, so "BASE64" or a descriptor with a third
            // part gives deNone.
            if (encodedParts.Length == 2)
            {
                switch (encodedParts[1])
                {
                    case "base64":
                        return BodyEncoding.deBase64;
                    case "quoted-printable":
                        return BodyEncoding.deMime;
                }
            }
            return BodyEncoding.deNone;
        }

        public static string Decode(string subj, BodyEncoding encoding)
        {
            switch (encoding)
            {
                case BodyEncoding.deNone:
                    return subj;
                case BodyEncoding.deBase64:
                    return DecodeBase64(subj);
                case BodyEncoding.deMime:
                    return DecodeMime(subj);
            }
            // Reached only for a BodyEncoding value other than the three handled above.
            throw new Exception("Invalid encoding.");
        }
        private static string DecodeMime(string mimeString)
        {
            // Soft line breaks (an '=' ending a line) are removed first, so an escape sequence
            // wrapped over two lines is joined again before the regex runs.
            mimeString = mimeString.Replace("=\r\n", "").Replace("=\n", "");
            // Each match is a whole run of adjacent =XX escapes, with group 2 capturing every hex
            // pair. The bytes of a multi-byte character, such as =C3=A9 for é, are therefore
            // decoded together.
            System.Text.RegularExpressions.Regex regex =
                new System.Text.RegularExpressions.Regex("(\\=([0-9A-F][0-9A-F]))+",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return regex.Replace(mimeString, HexMatchEvaluator);
        }
        /// <summary>
        /// A run of escaped bytes is read as UTF-8, as base64 bodies are; a run that is no valid
        /// UTF-8 keeps one character per byte.
        /// </summary>
        static string HexMatchEvaluator(System.Text.RegularExpressions.Match m)
        {
            // Group 2 keeps one capture per repetition, in order, and each pair is parsed as base
            // 16.
            byte[] bytes = m.Groups[2].Captures.Cast<System.Text.RegularExpressions.Capture>()
                .Select(c => Convert.ToByte(c.Value, 16)).ToArray();
            try
            {
                return new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                // Convert.ToChar maps each byte to the character with the same code, so a lone =E9
                // becomes U+00E9.
                return new String(bytes.Select(b => Convert.ToChar(b)).ToArray());
            }
        }
        private static string DecodeBase64(string data)
        {
            try
            {
                System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
                System.Text.Decoder utf8Decode = encoder.GetDecoder();

                byte[] todecode_byte = Convert.FromBase64String(data);
                // The decoder counts characters first so the array is sized exactly. With the
                // default UTF8Encoding, invalid sequences become replacement characters rather
                // than throwing.
                int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
                char[] decoded_char = new char[charCount];
                utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
                return new String(decoded_char);
            }
            catch (Exception e)
            {
                // Any failure, such as a FormatException from bad Base64, is rethrown as a plain
                // Exception that carries only the original message.
                throw new Exception("Error while perform base64 decoding:" + e.Message);
            }
        }

    }
}
