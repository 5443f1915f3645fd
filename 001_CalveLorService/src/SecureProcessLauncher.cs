/*
 * Starts the service's children inside the console session. A desktop broker runs as SYSTEM: the
 * service's own token is duplicated, moved into the session and used with CreateProcessAsUser on
 * the given desktop. The interactive agent runs with the signed-in user's token and environment.
 * The user's Run key is written through HKEY_USERS under the user's SID.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace CalveLorService
{
    static class SecureProcessLauncher
    {
        /// <summary>
        /// Without a desktop the child goes to the Winlogon desktop, where the sign-in and lock
        /// screens live. Throws Win32Exception when any step fails.
        /// </summary>
        public static Process StartDesktopBroker(string executable, int sessionId,
            string arguments = null, string desktop = @"winsta0\winlogon")
        {
            IntPtr serviceToken = IntPtr.Zero, token = IntPtr.Zero;
            try
            {
                if (!NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle,
                        NativeMethods.TokenDuplicate | NativeMethods.TokenQuery |
                        NativeMethods.TokenAssignPrimary | NativeMethods.TokenAdjustDefault |
                        NativeMethods.TokenAdjustSessionId, out serviceToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "서비스 토큰을 열지 못했습니다.");
                if (!NativeMethods.DuplicateTokenEx(serviceToken, NativeMethods.MaximumAllowed, IntPtr.Zero,
                        NativeMethods.SecurityImpersonation, NativeMethods.TokenPrimary, out token))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "서비스 토큰을 복제하지 못했습니다.");
                int session = sessionId;
                if (!NativeMethods.SetTokenInformation(token, NativeMethods.TokenSessionId, ref session, sizeof(int)))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "토큰의 세션을 바꾸지 못했습니다.");
                return Launch(token, executable, arguments, desktop, IntPtr.Zero);
            }
            finally
            {
                if (token != IntPtr.Zero) NativeMethods.CloseHandle(token);
                if (serviceToken != IntPtr.Zero) NativeMethods.CloseHandle(serviceToken);
            }
        }

        /// <summary>
        /// Runs the executable as the user signed in to the session, on the default desktop and
        /// with that user's environment block.
        /// </summary>
        public static Process StartInteractiveUser(string executable, int sessionId, string arguments)
        {
            IntPtr token = QueryUserToken(sessionId), environment = IntPtr.Zero;
            try
            {
                if (!NativeMethods.CreateEnvironmentBlock(out environment, token, false))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "사용자 환경을 만들지 못했습니다.");
                return Launch(token, executable, arguments, @"winsta0\default", environment);
            }
            finally
            {
                if (environment != IntPtr.Zero) NativeMethods.DestroyEnvironmentBlock(environment);
                NativeMethods.CloseHandle(token);
            }
        }

        /// <summary>
        /// Sets the signed-in user's Run value "CalveLor" to "&lt;exe&gt;" --autostart, the form
        /// the agent itself registers.
        /// </summary>
        public static void RepairInteractiveUserAutoStart(string executable, int sessionId)
        {
            IntPtr token = QueryUserToken(sessionId);
            try
            {
                string sid;
                using (var identity = new WindowsIdentity(token))
                    sid = identity.User.Value;
                using (var key = Registry.Users.CreateSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Run"))
                    key.SetValue("CalveLor", "\"" + executable + "\" --autostart", RegistryValueKind.String);
            }
            finally
            {
                NativeMethods.CloseHandle(token);
            }
        }

        private static IntPtr QueryUserToken(int sessionId)
        {
            IntPtr token;
            if (!NativeMethods.WTSQueryUserToken((uint)sessionId, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    "세션 " + sessionId + "의 로그인 사용자 토큰을 얻지 못했습니다.");
            return token;
        }

        /// <summary>
        /// The process handle stays open until the Process object is made, so the id can't be
        /// reused in between.
        /// </summary>
        private static Process Launch(IntPtr token, string executable, string arguments,
            string desktop, IntPtr environment)
        {
            var startup = new NativeMethods.StartupInfo
            {
                cb = Marshal.SizeOf(typeof(NativeMethods.StartupInfo)),
                lpDesktop = desktop
            };
            var commandLine = new StringBuilder("\"" + executable + "\"" +
                (string.IsNullOrEmpty(arguments) ? "" : " " + arguments));
            NativeMethods.ProcessInformation info;
            if (!NativeMethods.CreateProcessAsUser(token, executable, commandLine, IntPtr.Zero,
                    IntPtr.Zero, false,
                    environment == IntPtr.Zero ? 0 : NativeMethods.CreateUnicodeEnvironment,
                    environment, Path.GetDirectoryName(executable), ref startup, out info))
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    Path.GetFileName(executable) + "을(를) 세션에서 시작하지 못했습니다.");
            try
            {
                return Process.GetProcessById(info.dwProcessId);
            }
            finally
            {
                NativeMethods.CloseHandle(info.hThread);
                NativeMethods.CloseHandle(info.hProcess);
            }
        }
    }
}
