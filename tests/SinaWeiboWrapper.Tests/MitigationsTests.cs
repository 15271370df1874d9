/*
 * Hardens the current process, then reads its DACL back to check the protection flag and the two
 * ACEs, and checks that the reported parent process id names a running process.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

using Xunit;

namespace SinaWeiboWrapper.Tests
{
    public class MitigationsTests
    {
        private const Int32 DACL_SECURITY_INFORMATION = 0x00000004;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetKernelObjectSecurity(IntPtr Handle, Int32 RequestedInformation, byte[] pSecurityDescriptor, UInt32 nLength, out UInt32 lpnLengthNeeded);

        [Fact]
        public void HardenProcessSetsAProtectedDaclThatLeavesTheUserOnlyQuerySynchronizeAndTerminate()
        {
            Assert.True(Mitigations.HardenProcess());

            byte[] buffer = new byte[1024];
            // GetKernelObjectSecurity returns a self-relative descriptor, the form that
            // RawSecurityDescriptor parses from offset 0.
            Assert.True(GetKernelObjectSecurity(GetCurrentProcess(), DACL_SECURITY_INFORMATION, buffer, (UInt32)buffer.Length, out _));
            RawSecurityDescriptor securityDescriptor = new RawSecurityDescriptor(buffer, 0);
            Assert.True(securityDescriptor.ControlFlags.HasFlag(ControlFlags.DiscretionaryAclProtected));
            CommonAce[] aces = securityDescriptor.DiscretionaryAcl.Cast<CommonAce>().ToArray();
            Assert.Equal(2, aces.Length);
            Assert.Equal(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), aces[0].SecurityIdentifier);
            // 0x001FFFFF is PROCESS_ALL_ACCESS for SYSTEM. The user's 0x00101001 is SYNCHRONIZE
            // 0x00100000, PROCESS_QUERY_LIMITED_INFORMATION 0x1000 and PROCESS_TERMINATE 0x1.
            Assert.Equal(0x001FFFFF, aces[0].AccessMask);
            Assert.Equal(WindowsIdentity.GetCurrent().User, aces[1].SecurityIdentifier);
            Assert.Equal(0x00101001, aces[1].AccessMask);
        }

        [Fact]
        public void GetParentProcessIdGivesARunningProcess()
        {
            UInt32 parentId = Mitigations.GetParentProcessId();

            Assert.NotEqual(0u, parentId);
            // GetProcessById throws when no process has that id, so a stale id also fails the
            // test.
            Assert.False(Process.GetProcessById((int)parentId).HasExited);
        }
    }
}
