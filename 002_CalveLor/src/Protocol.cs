/*
 * Wire-level building blocks shared by both ends of a session and by the server commands: the
 * message type numbers, the decoded message, the string framing inside message bodies and the
 * URL-safe Base64 used for command fields.
 */
using System;
using System.IO;
using System.Text;

namespace CalveLor
{
    internal static class ProtocolInfo
    {
        public const string AppName = "CalveLor";
        public const string AppVersion = "0.9.89";
    }

    /// <summary>
    /// Message types inside a SecureChannel. ClipboardFiles is sent by
    /// ClipboardFileTransfer, ShellQuery matches ShellDrag.Query, and 8–11 and 26–30 belong to
    /// FileTransferManager's own types, so no constant here takes them.
    /// </summary>
    internal static class WireProtocol
    {
        public const int Version = 1;
        public const byte Hello = 1, HelloReply = 2, Screen = 3, MouseMove = 4, MouseButton = 5, MouseWheel = 6, Key = 7;
        public const byte Clipboard = 12, FileRequest = 13, Status = 14, Bye = 15, SelectMonitor = 16, MonitorChanged = 17;
        public const byte RoleUpdate = 18, SessionUp = 19, FilePull = 20, DirectoryQuery = 21, DirectoryReply = 22;
        public const byte TransferStatus = 23, ClipboardFiles = 24, CursorShape = 25, ShellQuery = 31;
    }

    internal sealed class WireMessage
    {
        public byte Type { get; set; }
        public byte[] Body { get; set; }
    }

    internal static class BinaryUtil
    {
        public static byte[] Build(Action<BinaryWriter> write)
        {
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms, Encoding.UTF8, true))
                    write(bw);
                return ms.ToArray();
            }
        }

        /// <summary>An Int32 byte count, then the UTF-8 bytes; null is written as "".</summary>
        public static void WriteString(BinaryWriter writer, string value)
        {
            byte[] data = Encoding.UTF8.GetBytes(value ?? "");
            writer.Write(data.Length);
            writer.Write(data);
        }

        public static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            Stream s = reader.BaseStream;
            if (length < 0 || (s.CanSeek && length > s.Length - s.Position))
                throw new InvalidDataException("Invalid string length");
            byte[] data = reader.ReadBytes(length);
            if (data.Length != length)
                throw new EndOfStreamException();
            return Encoding.UTF8.GetString(data);
        }

        public static byte[] Slice(byte[] source, int offset, int count)
        {
            byte[] result = new byte[count];
            Buffer.BlockCopy(source, offset, result, 0, count);
            return result;
        }
    }

    internal static class TextEncoding
    {
        public static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? "")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] FromBase64Url(string value)
        {
            string s = (value ?? "").Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }
    }
}
