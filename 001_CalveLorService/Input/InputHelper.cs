/*
 * CalveLor.Input.exe, the secure input helper. The service starts it as SYSTEM on the Winlogon
 * desktop of the console session (EnsureHelper), where the sign-in and lock screens take input that
 * no user's process may inject. It serves CalveLor.SecureInput.Helper.v1, open to SYSTEM and
 * Administrators only, and injects each input SecureInputBroker forwards until the service stops it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace CalveLorService
{
    static class InputHelperProgram
    {
        static void Main()
        {
            new SecureInputHelper(Path.GetDirectoryName(typeof(InputHelperProgram).Assembly.Location)).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>
    /// Answers each forwarded input with ok, or with the injection's failure and its Win32 code.
    /// </summary>
    sealed class SecureInputHelper : PipeBroker
    {
        public SecureInputHelper(string directory)
            : base(SecureInputBroker.HelperPipeName, directory, false)
        {
        }

        protected override void Handle(NamedPipeServerStream pipe, BinaryReader reader, BinaryWriter writer)
        {
            SecureInputRequest request = ReadInput(reader, writer);
            if (request == null) return;
            try
            {
                InputSender.Send(request);
                Reply(writer, true, 0, "");
            }
            catch (Exception ex)
            {
                ServiceLog.Write("보안 화면 입력 실패", ex);
                Reply(writer, false, ex is Win32Exception ? ((Win32Exception)ex).NativeErrorCode : 0, ex.Message);
            }
        }
    }
}
