/*
 * Encrypts or decrypts a whole byte array with AES in one call, using either a caller-supplied key
 * and IV or the built-in defaults. Both public overloads go through Operate, which picks the
 * direction from AesOperationWay.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElveNia.Helpers
{
    public class EnAndDeHelper
    {
        /// <summary>
        /// 默认密钥
        /// </summary>
        public static byte[] DefaultKey { get; } = Encoding.Unicode.GetBytes("DEFAULT_KEY_0000");

        /// <summary>
        /// 默认初始向量
        /// </summary>
        public static byte[] DefaultIV { get; } = Encoding.Unicode.GetBytes("这是默认初始向量");

        public static byte[] Byte2Byte(byte[] data, byte[] bKey, byte[] bVector, AesOperationWay aesOperationWay)
        {
            return Operate(data, bKey, bVector, aesOperationWay);
        }

        public static byte[] Byte2Byte(byte[] data, AesOperationWay aesOperationWay)
        {
            return Byte2Byte(data, DefaultKey, DefaultIV, aesOperationWay);
        }

        private static byte[] Operate(byte[] data, byte[] bKey, byte[] bVector, AesOperationWay aesOperationWay)
        {
            using Aes aesAlg = Aes.Create();
            aesAlg.Key = bKey;
            aesAlg.IV = bVector;
            // Zeros padding fills the last block with zero bytes, so 20 input bytes encrypt to 32.
            // Decryption does not strip them, so it returns all 32.
            aesAlg.Padding = PaddingMode.Zeros;
            ICryptoTransform cryptoTransform;
            // Any value other than Encrypt decrypts.
            if (aesOperationWay == AesOperationWay.Encrypt)
            {
                cryptoTransform = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            }
            else
            {
                cryptoTransform = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
            }
            using (cryptoTransform)
            {
                return cryptoTransform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
