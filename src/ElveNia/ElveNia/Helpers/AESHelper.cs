using System.Security.Cryptography;

namespace ElveNia.Helpers
{
    /// <summary>
    /// 进行Aes加密或解密操作的方案
    /// </summary>
    public enum AesOperationWay
    {
        /// <summary>
        /// 加密
        /// </summary>
        Encrypt,
        /// <summary>
        /// 解密
        /// </summary>
        Decrypt
    }
}
