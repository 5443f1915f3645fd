/*
 * Wraps a byte stream in an encrypted, signed message channel, and supplies the plain-text relay
 * exchange and the random codes that feed the channel. SecureChannel derives two keys from the
 * password and room id. Each SendAsync call encrypts a type-tagged body, signs it and writes it
 * with a length prefix. ReceiveAsync reads that frame back, verifies the signature and requires
 * each sequence number to be exactly one more than the last. RelayProtocol reads and writes
 * newline-terminated ASCII lines, and RandomCode produces the room id and password that both peers
 * must enter identically.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalveLor
{
  internal sealed class SecureChannel : IDisposable
  {
    /// <summary>
    /// Upper bound on a frame's declared length (20 MiB), checked before any buffer for the frame
    /// is allocated.
    /// </summary>
    const int MaxPacket = 20 * 1024 * 1024;
    readonly Stream _stream;
    readonly byte[] _encryptionKey;
    readonly byte[] _macKey;
    /// <summary>
    /// Lets only one send run at a time, so one frame's length prefix and packet are never
    /// interleaved with another's and sequence numbers reach the stream in the order they were
    /// assigned.
    /// </summary>
    readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Both counters start at zero, so the first frame sent carries 1 and the receiver expects 1.
    /// </summary>
    long _sendSequence;
    long _receiveSequence;
    bool _disposed;

    public SecureChannel(Stream stream, string password, string roomId)
    {
      _stream = stream;
      // Dashes, spaces and letter case are ignored, so "abcd-efgh" and "ABCDEFGH" derive the same
      // keys.
      string normalized = (password ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
      byte[] salt;
      using (SHA256 s = SHA256.Create())
        salt = s.ComputeHash(Encoding.UTF8.GetBytes("CalveLor-v1|" + roomId));
      using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(normalized, salt, 50000))
      {
        // Successive GetBytes calls continue the same PBKDF2 output, so the encryption key is
        // bytes 0–31 and the MAC key is bytes 32–63. Both peers must make the calls in this order.
        _encryptionKey = derive.GetBytes(32);
        _macKey = derive.GetBytes(32);
      }
    }

    public async Task SendAsync(byte type, byte[] body, CancellationToken token)
    {
      if (_disposed)
        throw new ObjectDisposedException("SecureChannel");
      byte[] plain = new byte[1 + (body == null ? 0 : body.Length)];
      plain[0] = type;
      if (body != null && body.Length > 0)
        Buffer.BlockCopy(body, 0, plain, 1, body.Length);
      await _sendLock.WaitAsync(token).ConfigureAwait(false);
      try
      {
        // Checked again because Dispose may run while this call is waiting for the lock.
        if (_disposed)
          throw new ObjectDisposedException("SecureChannel");
        long sequence = unchecked(++_sendSequence);
        byte[] packet = Encrypt(plain, sequence);
        // Writes a four-byte length in BitConverter's native byte order, then the packet. For
        // example, a 10-byte body gives 11 plain bytes, 16 after PKCS7 padding, and a 73-byte
        // packet (1+8+16+16+32).
        byte[] length = BitConverter.GetBytes(packet.Length);
        await _stream.WriteAsync(length, 0, length.Length, token).ConfigureAwait(false);
        await _stream.WriteAsync(packet, 0, packet.Length, token).ConfigureAwait(false);
        await _stream.FlushAsync(token).ConfigureAwait(false);
      }
      finally
      {
        _sendLock.Release();
      }
    }

    public async Task<WireMessage> ReceiveAsync(CancellationToken token)
    {
      byte[] lenBytes = await ReadExactAsync(4, token).ConfigureAwait(false);
      int length = BitConverter.ToInt32(lenBytes, 0);
      if (length < 64 || length > MaxPacket)
        throw new InvalidDataException("Invalid packet size");
      byte[] packet = await ReadExactAsync(length, token).ConfigureAwait(false);
      long sequence;
      // Decrypt verifies the MAC before the sequence is read, so only authenticated sequence
      // numbers reach this check. A skipped, repeated or reordered frame throws.
      byte[] plain = Decrypt(packet, out sequence);
      if (sequence != unchecked(_receiveSequence + 1))
        throw new CryptographicException("Invalid message sequence");
      _receiveSequence = sequence;
      if (plain.Length < 1)
        throw new InvalidDataException("Empty message");
      // The body is everything after the type byte and may be empty.
      return new WireMessage { Type = plain[0], Body = BinaryUtil.Slice(plain, 1, plain.Length - 1) };
    }

    byte[] Encrypt(byte[] plain, long sequence)
    {
      byte[] iv;
      byte[] cipher;
      using (Aes aes = Aes.Create())
      {
        aes.KeySize = 256;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = _encryptionKey;
        aes.GenerateIV();
        iv = aes.IV;
        using (ICryptoTransform t = aes.CreateEncryptor())
          cipher = t.TransformFinalBlock(plain, 0, plain.Length);
      }
      // Layout: version byte 1, an 8-byte sequence number, a 16-byte random IV, the ciphertext,
      // then a 32-byte HMAC-SHA256 over all the preceding bytes.
      byte[] signedPart = new byte[1 + 8 + 16 + cipher.Length];
      signedPart[0] = 1;
      Buffer.BlockCopy(BitConverter.GetBytes(sequence), 0, signedPart, 1, 8);
      Buffer.BlockCopy(iv, 0, signedPart, 9, 16);
      Buffer.BlockCopy(cipher, 0, signedPart, 25, cipher.Length);
      byte[] mac;
      using (HMACSHA256 hmac = new HMACSHA256(_macKey))
        mac = hmac.ComputeHash(signedPart);
      byte[] output = new byte[signedPart.Length + mac.Length];
      Buffer.BlockCopy(signedPart, 0, output, 0, signedPart.Length);
      Buffer.BlockCopy(mac, 0, output, signedPart.Length, mac.Length);
      return output;
    }

    byte[] Decrypt(byte[] packet, out long sequence)
    {
      // 73 bytes is the smallest valid packet: the header, the IV, one cipher block and the MAC.
      if (packet.Length < 1 + 8 + 16 + 16 + 32 || packet[0] != 1)
        throw new CryptographicException("Invalid encrypted packet");
      int macStart = packet.Length - 32;
      byte[] mac;
      using (HMACSHA256 hmac = new HMACSHA256(_macKey))
        mac = hmac.ComputeHash(packet, 0, macStart);
      if (!ConstantTimeEquals(mac, packet, macStart))
        throw new CryptographicException("Authentication failed");
      sequence = BitConverter.ToInt64(packet, 1);
      byte[] iv = BinaryUtil.Slice(packet, 9, 16);
      byte[] cipher = BinaryUtil.Slice(packet, 25, macStart - 25);
      using (Aes aes = Aes.Create())
      {
        aes.KeySize = 256;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = _encryptionKey;
        aes.IV = iv;
        using (ICryptoTransform t = aes.CreateDecryptor())
          return t.TransformFinalBlock(cipher, 0, cipher.Length);
      }
    }

    static bool ConstantTimeEquals(byte[] expected, byte[] actual, int offset)
    {
      // expected is compared with the tail of actual starting at offset. Differences are OR-ed
      // over every byte with no early exit, so the loop's running time does not depend on where a
      // mismatch occurs.
      if (actual.Length - offset != expected.Length)
        return false;
      int diff = 0;
      for (int i = 0; i < expected.Length; i++)
        diff |= expected[i] ^ actual[offset + i];
      return diff == 0;
    }

    async Task<byte[]> ReadExactAsync(int count, CancellationToken token)
    {
      byte[] data = new byte[count];
      int offset = 0;
      while (offset < count)
      {
        int read = await _stream.ReadAsync(data, offset, count - offset, token).ConfigureAwait(false);
        // The stream ended before count bytes arrived.
        if (read == 0)
          throw new EndOfStreamException();
        offset += read;
      }
      return data;
    }

    public void Dispose()
    {
      _disposed = true;
      // Errors from closing the stream are ignored so that the key buffers are still zeroed.
      try { _stream.Dispose(); } catch { }
      _sendLock.Dispose();
      Array.Clear(_encryptionKey, 0, _encryptionKey.Length);
      Array.Clear(_macKey, 0, _macKey.Length);
    }
  }

  internal static class RelayProtocol
  {
    public static async Task WriteLineAsync(Stream stream, string line, CancellationToken token)
    {
      // Encoding.ASCII turns any non-ASCII character into '?'.
      byte[] data = Encoding.ASCII.GetBytes(line + "\n");
      await stream.WriteAsync(data, 0, data.Length, token).ConfigureAwait(false);
      await stream.FlushAsync(token).ConfigureAwait(false);
    }

    public static async Task<string> ReadLineAsync(Stream stream, CancellationToken token)
    {
      var bytes = new System.Collections.Generic.List<byte>();
      byte[] one = new byte[1];
      // Reads one byte at a time so that nothing after the newline is taken from the stream. A
      // line reaching 1 MiB without a newline throws.
      while (bytes.Count < 1048576)
      {
        int read = await stream.ReadAsync(one, 0, 1, token).ConfigureAwait(false);
        if (read == 0)
          throw new EndOfStreamException();
        if (one[0] == (byte)'\n')
          return Encoding.ASCII.GetString(bytes.ToArray()).Trim();
        bytes.Add(one[0]);
      }
      throw new InvalidDataException("Relay response too long");
    }
  }

  internal static class RandomCode
  {
    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // 易读且避免0/1/I/O混淆

    public static string RoomId()
    {
      byte[] buffer = new byte[9];
      using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
        rng.GetBytes(buffer);
      var sb = new StringBuilder(9);
      // The first digit is 1–9 and the other eight are 0–9, so the id is always nine digits with
      // no leading zero.
      sb.Append((char)('1' + (buffer[0] % 9)));
      for (int i = 1; i < buffer.Length; i++)
        sb.Append((char)('0' + (buffer[i] % 10)));
      return sb.ToString();
    }

    public static string Password()
    {
      byte[] buffer = new byte[16];
      using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
        rng.GetBytes(buffer);
      // 16 characters in groups of four joined by dashes, 19 characters in all, in the form
      // XXXX-XXXX-XXXX-XXXX.
      var sb = new StringBuilder(19);
      for (int i = 0; i < buffer.Length; i++)
      {
        if (i > 0 && i % 4 == 0)
          sb.Append('-');
        // The alphabet has 32 characters, which divides 256 evenly, so every character is equally
        // likely for each random byte.
        sb.Append(Alphabet[buffer[i] % Alphabet.Length]);
      }
      return sb.ToString();
    }
  }
}
