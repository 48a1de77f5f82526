/*
 * Encrypts and decrypts byte arrays with AES at a 128-bit block size and zero padding, using
 * Aes.Create's default CBC mode. Both directions share one CryptoStream helper.
 */
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace io.api.SampleCode
{
    class clsAES
    {

        public byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 128;
                aes.BlockSize = 128;
                // Zero padding rounds output up to whole 16-byte blocks: 20 input bytes give 32.
                // Decrypt returns the zero fill as part of its result.
                aes.Padding = PaddingMode.Zeros;
                aes.Key = key;
                aes.IV = iv;

                using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                {
                    return PerformCryptography(data, encryptor);
                }
            }
        }

        public byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 128;
                aes.BlockSize = 128;
                aes.Padding = PaddingMode.Zeros;
                aes.Key = key;
                aes.IV = iv;

                using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                {
                    return PerformCryptography(data, decryptor);
                }
            }
        }

        private byte[] PerformCryptography(byte[] data, ICryptoTransform cryptoTransform)
        {
            using (var ms = new MemoryStream())
            using (var cryptoStream = new CryptoStream(ms, cryptoTransform, CryptoStreamMode.Write))
            {
                cryptoStream.Write(data, 0, data.Length);
                // This writes the last, padded block into ms. Without it, ToArray would miss that
                // block.
                cryptoStream.FlushFinalBlock();

                return ms.ToArray();
            }
        }
    }
}
