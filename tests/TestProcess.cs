using System;
using System.Diagnostics;

namespace CalveLor.Tests
{
    static class TestProcess
    {
        /// <summary>Starts a .NET program directly, or through mono where the tests run on Mono.</summary>
        public static ProcessStartInfo For(string exe, string arguments)
        {
            bool mono = Type.GetType("Mono.Runtime") != null;
            return new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + arguments) { UseShellExecute = false };
        }
    }
}
