/*
 * Windows process helpers built on P/Invoke. GetParentProcessId walks a Toolhelp process snapshot
 * to find the entry whose ID matches the current process, then reads that entry's parent ID.
 * HardenProcess builds a two-entry DACL in managed code and turns it into a self-relative security
 * descriptor. It then applies the descriptor to the current process handle with
 * SetKernelObjectSecurity. The two methods share no state and can be called in any order.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

public class Mitigations
{
    private const Int32 DACL_SECURITY_INFORMATION = 0x00000004;
    /// <summary>
    /// Passed with DACL_SECURITY_INFORMATION so the new DACL is applied as protected and takes no
    /// inherited entries. The unchecked cast is needed because the high bit set makes the value too
    /// large for a positive Int32.
    /// </summary>
    private const Int32 PROTECTED_DACL_SECURITY_INFORMATION = unchecked((Int32)0x80000000);

    [Flags]
    private enum ProcessAccessRights : uint
    {
        /// <summary>
        /// Access-mask flags. HardenProcess combines the limited ones with | for the user entry.
        /// </summary>
        PROCESS_ALL_ACCESS        = 0x001FFFFF,
        PROCESS_TERMINATE         = 0x00000001,
        PROCESS_QUERY_INFORMATION = 0x00000400,
        PROCESS_VM_READ           = 0x00000010,
        PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000,
        SYNCHRONIZE               = 0x00100000,
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetKernelObjectSecurity(
            IntPtr handle,
            int securityInformation,
            byte[] securityDescriptor);

    /// <summary>
    /// Managed layout of the Toolhelp process entry. dwSize must hold its marshalled size before
    /// Process32First is called, which GetParentProcessId does.
    /// </summary>
    private struct PROCESSENTRY32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    };

    // Constants
    const UInt32 TH32CS_SNAPPROCESS = 0x00000002;
    /// <summary>
    /// The value CreateToolhelp32Snapshot returns on failure. The snapshot is only walked and
    /// closed when the handle differs from it.
    /// </summary>
    readonly static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    // Creates a snapshot of all processes
    [DllImport("kernel32.dll")]
    static extern IntPtr CreateToolhelp32Snapshot(UInt32 dwFlags, UInt32 th32ProcessID);

    [DllImport("kernel32.dll")]
    static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("kernel32.dll")]
    static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentProcessId();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint processAccess, bool bInheritHandle, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageNameW(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, StringBuilder pszPath);

    /// <summary>
    /// Returns the parent process ID of the current process. It returns 0 when the snapshot cannot
    /// be taken or when no entry matches the current ID.
    /// </summary>
    public static uint GetParentProcessId()
    {
        // Current ID from the managed Process class, compared against each entry's th32ProcessID
        // below.
        int cpi = Process.GetCurrentProcess().Id;
        uint ppi = 0;

        // Takes a snapshot of the currently running processes
        // The 0 is ignored
        IntPtr hSnapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);

        if (hSnapshot != INVALID_HANDLE_VALUE)
        {
            // It now contains the size of the structure
            PROCESSENTRY32 procEntry = new PROCESSENTRY32();
            procEntry.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));

            // Cycles through the processes
            if (Process32First(hSnapshot, ref procEntry))
            {
                // A do/while loop checks the entry Process32First filled in before Process32Next
                // advances. The loop ends when Process32Next returns false after the last entry.
                do
                {
                    // Found it?
                    if (procEntry.th32ProcessID == cpi)
                    {
                        // What's the Parent Process
                        ppi = procEntry.th32ParentProcessID;
                        // Stops at the first match. The snapshot is still closed below.
                        break;
                    }
                }
                while (Process32Next(hSnapshot, ref procEntry));
            }

            // Close the snapshot
            CloseHandle(hSnapshot);
        }

        return ppi;
    }

    /// <summary>
    /// Sets a protected DACL on this process: SYSTEM gets all access, the current user only
    /// query, synchronize and terminate.
    /// </summary>
    public static bool HardenProcess()
    {
        // Capacity 2 matches the two entries inserted at indexes 0 and 1, which also fixes their
        // order.
        RawAcl dacl = new RawAcl(GenericAcl.AclRevision, 2);
        dacl.InsertAce(0, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, (int)ProcessAccessRights.PROCESS_ALL_ACCESS,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), false, null));
        // Entry for the SID of the token the process runs under. It grants no memory read or write
        // rights, only limited query, wait and terminate.
        dacl.InsertAce(1, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed,
            (int)(ProcessAccessRights.PROCESS_QUERY_LIMITED_INFORMATION | ProcessAccessRights.SYNCHRONIZE | ProcessAccessRights.PROCESS_TERMINATE),
            WindowsIdentity.GetCurrent().User, false, null));

        // DiscretionaryAclProtected matches PROTECTED_DACL_SECURITY_INFORMATION. Owner, group and
        // SACL are null because only the DACL is being set.
        RawSecurityDescriptor securityDescriptor = new RawSecurityDescriptor(
            ControlFlags.DiscretionaryAclPresent | ControlFlags.DiscretionaryAclProtected, null, null, null, dacl);
        // The buffer is sized from BinaryLength so GetBinaryForm can write the whole descriptor
        // starting at offset 0.
        byte[] rawSecurityDescriptor = new byte[securityDescriptor.BinaryLength];
        securityDescriptor.GetBinaryForm(rawSecurityDescriptor, 0);

        // GetCurrentProcess returns a pseudo-handle, so nothing is closed. The bool is the Win32
        // success flag, with the error code kept for GetLastWin32Error.
        return SetKernelObjectSecurity(GetCurrentProcess(), DACL_SECURITY_INFORMATION | PROTECTED_DACL_SECURITY_INFORMATION, rawSecurityDescriptor);
    }
}
