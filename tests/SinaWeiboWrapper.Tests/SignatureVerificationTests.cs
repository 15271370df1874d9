/*
 * Drives SignatureVerification through reflection and real LoadLibrary calls. The DLL-load
 * callback should record only a module loaded from outside Windows and the program folder.
 * VerifyEmbeddedSignature should accept the runtime's signed coreclr.dll and reject the test
 * assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using Xunit;

namespace SinaWeiboWrapper.Tests
{
    public class SignatureVerificationTests
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [Fact]
        public void DllNotificationRecordsAModuleOutsideWindowsAndTheProgramFolder()
        {
            FieldInfo moduleToCheck = typeof(SignatureVerification).GetField("ModuleToCheck", BindingFlags.NonPublic | BindingFlags.Static);
            // ModuleToCheck starts empty, so the first assert shows that a load from the program
            // folder records nothing.
            moduleToCheck.SetValue(null, "");
            string copied = Path.Combine(Directory.CreateTempSubdirectory().FullName, "clrgc.dll");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "clrgc.dll"), copied);

            SignatureVerification.RegisterForLdrDllNotification();
            try
            {
                Assert.NotEqual(IntPtr.Zero, LoadLibrary(Path.Combine(AppContext.BaseDirectory, "clrgcexp.dll")));
                Assert.Equal("", moduleToCheck.GetValue(null));

                Assert.NotEqual(IntPtr.Zero, LoadLibrary(copied));
                Assert.Equal(copied, (string)moduleToCheck.GetValue(null), ignoreCase: true);
            }
            finally
            {
                // Unregistering in finally stops the callback firing for loads in later tests,
                // even when an assert fails.
                SignatureVerification.UnregisterDllNotification();
            }
        }

        [Fact]
        public void OnlyASignedFileVerifies()
        {
            Assert.True(SignatureVerification.VerifyEmbeddedSignature(Path.Combine(AppContext.BaseDirectory, "coreclr.dll")));
            Assert.False(SignatureVerification.VerifyEmbeddedSignature(typeof(SignatureVerificationTests).Assembly.Location));
        }
    }
}
