/*
 * The agent's end of the service's CalveLor.SecureInput.v1. While the input desktop is Winlogon
 * (sign-in, lock screen, UAC prompt), which takes no input from this process, NativeInput hands
 * each input here; the service's SecureInputBroker checks this program and its helper in the
 * console session injects the input.
 */
namespace CalveLor
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Text;

    /// <summary>
    /// Framed as MaintenanceClient's requests: a command byte, an Int32 length and the payload,
    /// answered with a bool ok, an Int32 code and a string message. A key (1) is its Int32
    /// virtual-key code and a bool for down; a mouse input (2) the Int32 x, y and wheel data and the
    /// UInt32 flags of the MOUSEINPUT.
    /// </summary>
    internal static class SecureInputClient
    {
        private const string PipeName = "CalveLor.SecureInput.v1";
        private const byte KeyCommand = 1, MouseCommand = 2;

        public static void Key(int virtualKey, bool down)
        {
            Send(KeyCommand, writer => { writer.Write(virtualKey); writer.Write(down); });
        }

        public static void Mouse(int x, int y, int data, uint flags)
        {
            Send(MouseCommand, writer => { writer.Write(x); writer.Write(y); writer.Write(data); writer.Write(flags); });
        }

        private static void Send(byte command, Action<BinaryWriter> writePayload)
        {
            byte[] payload = BinaryUtil.Build(writePayload);
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.WriteThrough))
            {
                pipe.Connect(2000);
                using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                using (var writer = new BinaryWriter(pipe, Encoding.UTF8, true))
                {
                    writer.Write(command);
                    writer.Write(payload.Length);
                    writer.Write(payload);
                    writer.Flush();
                    bool ok = reader.ReadBoolean();
                    int code = reader.ReadInt32();
                    string message = reader.ReadString();
                    if (!ok)
                        throw new InvalidOperationException("보안 화면 입력 전달 실패" +
                            (code == 0 ? "" : " (오류 " + code + ")") + ": " + message);
                }
            }
        }
    }
}
