/*
 * Wraps a device access key under an account password or a provisioning ticket, so the server
 * stores only text it cannot read. The text is "1." followed by Base64Url of salt, IV, AES-256-CBC
 * cipher and an HMAC-SHA256 over all of them; the MAC is checked before decrypting, so a wrong
 * password always throws CryptographicException.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CalveLor
{
    /// <summary>
    /// Encrypt and Decrypt agree through DeriveKeys: the same password and the same 16-byte salt
    /// always give the same AES key and MAC key. Encrypt draws a fresh salt and IV for each call,
    /// so encrypting one value twice gives different text. Decrypt reads the salt back from the
    /// packet and derives the keys again. It checks the MAC before it builds any AES decryptor.
    /// </summary>
    internal static class OrgCrypto
    {
        const int Iterations = 20000;

        public static string Encrypt(string plain, string password)
        {
            if (plain == null) throw new ArgumentNullException(nameof(plain));
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            byte[] encKey, macKey;
            DeriveKeys(password, salt, out encKey, out macKey);
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = encKey;
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(plain);
                byte[] cipher;
                using (ICryptoTransform t = aes.CreateEncryptor()) cipher = t.TransformFinalBlock(data, 0, data.Length);
                // Packet layout: salt at bytes 0–15, IV at 16–31, then the cipher, then the
                // 32-byte MAC in the last slot.
                byte[] packet = new byte[16 + 16 + cipher.Length + 32];
                Buffer.BlockCopy(salt, 0, packet, 0, 16);
                Buffer.BlockCopy(aes.IV, 0, packet, 16, 16);
                Buffer.BlockCopy(cipher, 0, packet, 32, cipher.Length);
                // The MAC covers salt, IV and cipher, everything except its own slot.
                using (var hmac = new HMACSHA256(macKey))
                    Buffer.BlockCopy(hmac.ComputeHash(packet, 0, packet.Length - 32), 0, packet, packet.Length - 32, 32);
                // Example: 5 plaintext bytes pad to one 16-byte block, which makes an 80-byte
                // packet. That is 108 Base64 characters, 107 once the "=" is trimmed, 109 with the
                // "1." prefix.
                return "1." + Convert.ToBase64String(packet).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        public static string Decrypt(string cipherText, string password)
        {
            byte[] packet;
            try
            {
                // A missing prefix and bad Base64 both end up as the same CryptographicException
                // below.
                if (cipherText == null || !cipherText.StartsWith("1.", StringComparison.Ordinal)) throw new FormatException();
                packet = TextEncoding.FromBase64Url(cipherText.Substring(2));
            }
            catch (FormatException)
            {
                throw new CryptographicException("암호화된 키 형식이 올바르지 않습니다.");
            }
            // PKCS7 always adds padding, so the cipher is at least one 16-byte block and a whole
            // number of blocks. The smallest valid packet is therefore 80 bytes.
            if (packet.Length < 16 + 16 + 16 + 32 || (packet.Length - 64) % 16 != 0)
                throw new CryptographicException("암호화된 키 형식이 올바르지 않습니다.");
            byte[] salt = new byte[16];
            Buffer.BlockCopy(packet, 0, salt, 0, 16);
            byte[] encKey, macKey;
            DeriveKeys(password, salt, out encKey, out macKey);
            byte[] mac;
            using (var hmac = new HMACSHA256(macKey)) mac = hmac.ComputeHash(packet, 0, packet.Length - 32);
            int diff = 0;
            // All 32 bytes are XORed and ORed together, so the loop never stops at the first
            // differing byte.
            for (int i = 0; i < 32; i++) diff |= mac[i] ^ packet[packet.Length - 32 + i];
            if (diff != 0) throw new CryptographicException("비밀번호가 올바르지 않습니다.");
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = encKey;
                byte[] iv = new byte[16];
                Buffer.BlockCopy(packet, 16, iv, 0, 16);
                aes.IV = iv;
                // The decryptor skips the salt and IV at the start and the MAC at the end.
                using (ICryptoTransform t = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(t.TransformFinalBlock(packet, 32, packet.Length - 64));
            }
        }

        static void DeriveKeys(string password, byte[] salt, out byte[] encKey, out byte[] macKey)
        {
            // A null password is treated as "".
            using (var derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? ""), salt, Iterations))
            {
                // The order of these two calls decides which bytes become which key. Swapping them
                // would make every stored text fail the MAC check.
                encKey = derive.GetBytes(32);
                macKey = derive.GetBytes(32);
            }
        }
    }
}
