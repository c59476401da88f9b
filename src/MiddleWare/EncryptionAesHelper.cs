using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrabeRio.ApiAuthorization.MiddleWare
{
    /// <summary>
    /// EncryptionVersion 2.0.0 信封：请求体为 {"appId":1001,"data":"..."}，
    /// data = Base64(nonce[12] + ciphertext + tag[16])，AES-256-GCM，
    /// 密钥 = SHA-256(该 App 的 EncryptionKey 的 UTF-8 字节)。
    /// </summary>
    internal static class EncryptionAesHelper
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        /// <summary>
        /// Reads the app id and the inner ciphertext; a body that is no such envelope throws FormatException.
        /// </summary>
        internal static (int appId, string inner) ParseV2Envelope(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                return (doc.RootElement.GetProperty("appId").GetInt32(),
                    doc.RootElement.GetProperty("data").GetString() ?? throw new FormatException("data"));
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                throw new FormatException("Invalid EncryptionVersion 2.0.0 envelope", e);
            }
        }

        /// <summary>
        /// Bad Base64 throws FormatException; a wrong key or changed data throws CryptographicException.
        /// </summary>
        internal static Task<string> AESDecryptV2(string inner, string key)
        {
            byte[] data = Convert.FromBase64String(inner);
            if (data.Length < NonceSize + TagSize)
            {
                throw new FormatException("Ciphertext too short");
            }

            byte[] plain = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize, plain.Length), data.AsSpan(data.Length - TagSize), plain);
            return Task.FromResult(Encoding.UTF8.GetString(plain));
        }
    }
}
