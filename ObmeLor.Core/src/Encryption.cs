/*
 * Turns strings into Base64 text and back, by three schemes. The first is a per-character byte
 * shift keyed by the passphrase. The second derives a key from the passphrase and encrypts with
 * 256-bit-block Rijndael, writing salt and IV in front of the ciphertext. The third encrypts with
 * AES under a caller-supplied key, writing the IV in front. The Encrypt/Decrypt pair must agree on
 * the scheme, and so must the EncryptV2/DecryptV2 pair; the two pairs do not read each other's
 * output.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace ObmeLor.Core
{
    /// <summary>
    /// Provides methods for performing AES encryption using a password.
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// Serves as both the key length in bits (256 / 8 = 32 key bytes) and the Rijndael block
        /// size, which makes the IV 32 bytes too.
        /// </summary>
        private const int Keysize = 256;
        /// <summary>
        /// Feeds the PBKDF2 iteration count, so Encrypt and Decrypt must use the same value to
        /// derive the same key from the same salt.
        /// </summary>
        private const int DerivationIterations = 1000;

        /// <summary>
        /// Encrypts the original data using the provided passphrase. This should NOT
        /// be used for encrypting new data.
        /// </summary>
        /// <param name="plainText">The text to encrypt.</param>
        /// <param name="passPhrase">The passphrase to use for encryption.</param>
        /// <param name="simple">Use a simple encryption algorithm to avoid references to the Encrypt method.</param>
        public static string Encrypt(string plainText, string passPhrase, bool simple = false)
        {
            if (simple)
            {
                // Each character becomes exactly one byte, e.g. 'A' (65) plus passphrase char 'b'
                // (98) gives 163. Sums above 255 wrap, and an empty passphrase throws
                // DivideByZeroException at the modulo whenever the text is non-empty.
                var bytes = new byte[plainText.Length];
                for (var i = 0; i < plainText.Length; i++)
                {
                    var chr = plainText[i];
                    bytes[i] = (byte)(chr + passPhrase[i % passPhrase.Length]);
                }

                return Convert.ToBase64String(bytes);
            }


            // A fresh salt and IV on each call make repeated encryptions of the same text differ;
            // both are written to the output so Decrypt can recover them.
            var saltStringBytes = Generate256BitsOfRandomEntropy();
            var ivStringBytes = Generate256BitsOfRandomEntropy();
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                // .NET's Rijndael has only 128-bit blocks, so the 256-bit block cipher comes from
                // BouncyCastle: Rijndael, CBC, PKCS7, as before.
                var symmetricKey = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(Keysize)), new Pkcs7Padding());
                symmetricKey.Init(true, new ParametersWithIV(new KeyParameter(keyBytes), ivStringBytes));
                // The layout is salt (32 bytes), then IV (32), then ciphertext. The shortest
                // output is 64 + 32 = 96 bytes, which is 128 Base64 characters.
                var cipherTextBytes = saltStringBytes.Concat(ivStringBytes).ToArray().Concat(symmetricKey.DoFinal(plainTextBytes))
                    .ToArray();
                return Convert.ToBase64String(cipherTextBytes);
            }
        }

        /// <summary>
        /// Decrypts the original data using the provided passphrase. This should NOT
        /// be used for decrypting new data.
        /// </summary>
        /// <param name="cipherText">The encrypted string.</param>
        /// <param name="passPhrase">The passphrase to use for decryption.</param>
        /// <param name="simpleEncryption">The simple encryption algorithm to avoid references to the Decrypt method.</param>
        public static string Decrypt(string cipherText, string passPhrase, bool simpleEncryption = true)
        {
            if (string.IsNullOrWhiteSpace(cipherText))
                throw new Exception("Text may not be blank!");

            // The 64 is compared against Base64 characters, not bytes, so any input under 64
            // characters takes the byte-shift path. Full-scheme output is at least 128 characters
            // and never falls there. Even so, the default of true sends every call that omits the
            // flag down the byte-shift path.
            if (cipherText.Length < 64 || simpleEncryption)
            {
                var bytes = Convert.FromBase64String(cipherText);
                var newbytes = new byte[bytes.Length];
                for (var i = 0; i < bytes.Length; i++)
                {
                    var chr = bytes[i];
                    // Undoes the shift in Encrypt: 163 minus 98 gives 65 ('A'). The result is
                    // decoded as UTF-8, so it round-trips only for text whose characters were
                    // ASCII.
                    newbytes[i] = (byte)(chr - passPhrase[i % passPhrase.Length]);
                }

                return Encoding.UTF8.GetString(newbytes);
            }

            // Splits the bytes at the offsets written by Encrypt. Input shorter than 64 bytes
            // yields a short salt or IV, and the cipher setup or DoFinal then throws.
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(32).ToArray();
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(32).Take(32).ToArray();
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip(64).Take(cipherTextBytesWithSaltAndIv.Length - 64)
                .ToArray();
            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                var symmetricKey = new PaddedBufferedBlockCipher(new CbcBlockCipher(new RijndaelEngine(Keysize)), new Pkcs7Padding());
                symmetricKey.Init(false, new ParametersWithIV(new KeyParameter(keyBytes), ivStringBytes));
                return Encoding.UTF8.GetString(symmetricKey.DoFinal(cipherTextBytes));
            }
        }

        /// <summary>
        /// Calls Decrypt with its default flag, so this overload always uses the byte-shift path.
        /// Any exception is swallowed, leaving decrypted empty and returning false.
        /// </summary>
        public static bool Decrypt(string cipherText, string passPhrase, out string decrypted)
        {
            decrypted = "";
            var valid = false;
            try
            {
                decrypted = Decrypt(cipherText, passPhrase);
                valid = true;
            }
            catch (Exception)
            {
            }

            return valid;
        }

        public static byte[] Generate256BitsOfRandomEntropy()
        {
            // The salt length and the 256-bit Rijndael IV length both rely on this fixed size.
            var randomBytes = new byte[32]; //32 Bytes will give us 256 bits.
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                //Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }

            return randomBytes;
        }

        /// <summary>
        /// Encrypts - writes the initialisation vector before the encrypted data
        /// </summary>
        public static string EncryptV2(string data, byte[] key)
        {
            if (TryEncryptV2(data, key, out var result, out var error))
                return result;
            throw new Exception(error);
        }

        public static bool TryEncryptV2(string data, byte[] key, [NotNullWhen(true)] out string? result,
            [NotNullWhen(false)] out string? error)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    // Aes.Create defaults to CBC mode with PKCS7 padding. The setter rejects a key
                    // that is not 16, 24 or 32 bytes, and the catch turns that into an error
                    // string.
                    using (var aes = Aes.Create())
                    {
                        aes.Key = key;
                        // Reading IV returns the randomly generated IV; it is written before any
                        // ciphertext so that TryDecryptV2 can read it back first.
                        var iv = aes.IV;
                        ms.Write(iv, 0, iv.Length);

                        // Disposing the writer closes the CryptoStream, which emits the final
                        // padded block. That is why ToArray runs only after both using blocks end;
                        // MemoryStream.ToArray still works on the closed stream.
                        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        using (var sw = new StreamWriter(cs))
                        {
                            sw.Write(data);
                        }
                    }

                    result = Convert.ToBase64String(ms.ToArray());
                    error = null;
                    return true;
                }
            }
            catch (Exception e)
            {
                error = "Encryption failed! " + CoreUtils.FormatException(e);
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Decrypts - reads the initialisation vector from the start of the encrypted data
        /// </summary>
        public static string DecryptV2(string data, byte[] key)
        {
            if (TryDecryptV2(data, key, out var result, out var error))
                return result;
            throw new Exception(error);
        }

        public static bool TryDecryptV2(string data, byte[] key, [NotNullWhen(true)] out string? result, [NotNullWhen(false)] out string? error)
        {
            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(data)))
                {
                    using (var aes = Aes.Create())
                    {
                        // The IV length is taken from the AES default (16 bytes), matching what
                        // TryEncryptV2 wrote.
                        var iv = new byte[aes.IV.Length];
                        if (ms.Read(iv, 0, iv.Length) != iv.Length)
                        {
                            error = "Decryption failed! Data is too short for IV.";
                            result = null;
                            return false;
                        }

                        // The key is passed straight to CreateDecryptor, so a wrong-size key, a
                        // wrong key or corrupt data surfaces as an exception here or during
                        // ReadToEnd. It is caught below and returned as an error.
                        using (var cs = new CryptoStream(ms, aes.CreateDecryptor(key, iv), CryptoStreamMode.Read))
                        using (var sr = new StreamReader(cs))
                        {
                            result = sr.ReadToEnd();
                            error = null;
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                error = "Decryption failed! " + CoreUtils.FormatException(e);
                result = null;
                return false;
            }
        }
    }
}
