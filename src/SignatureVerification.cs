/*
 * Two separate facilities on top of Win32. VerifyEmbeddedSignature asks WinVerifyTrust to check a
 * file's Authenticode signature with no UI and no revocation checks, maps the result code to a
 * message, and releases the verifier state with a second close call. RegisterForLdrDllNotification
 * resolves the loader notification functions from ntdll and registers MyLdrDllNotification. It
 * keeps the module handle, unregister delegate and cookie in static fields, which
 * UnregisterDllNotification uses to undo the registration. The callback stores the path of a newly
 * loaded DLL in ModuleToCheck when ShouldVerifySignature selects it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public class SignatureVerification
{
    #region "Constant, Structure and Function Definitions"
    private const int ERROR_SUCCESS = 0;
    /// <summary>
    /// HRESULT values, compared after WinVerifyTrust's int result is cast to uint.
    /// </summary>
    private const uint TRUST_E_NOSIGNATURE = 0x800B0100;
    private const uint TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003;
    private const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;
    private const uint TRUST_E_EXPLICIT_DISTRUST = 0x800B0111;
    private const uint TRUST_E_SUBJECT_NOT_TRUSTED = 0x800B0004;
    private const uint CRYPT_E_SECURITY_SETTINGS = 0x80092026;
    /// <summary>
    /// WINTRUST_DATA settings: no UI, no revocation checking, a file as the subject, and the verify
    /// and close state actions, used in that order.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

    private const int MAX_PATH = 260;

    private const uint LDR_DLL_NOTIFICATION_REASON_LOADED = 1;
    private const uint LDR_DLL_NOTIFICATION_REASON_UNLOADED = 2;
    private const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;

    /// <summary>
    /// Signatures for the ntdll entry points resolved through GetProcAddress in
    /// RegisterForLdrDllNotification, plus the callback the loader invokes.
    /// </summary>
    private delegate int LDR_REGISTER_DLL_NOTIFICATION(UInt32 Flags, LDR_DLL_NOTIFICATION_FUNCTION NotificationFunction, IntPtr Context, out IntPtr Cookie);
    private delegate int LDR_UNREGISTER_DLL_NOTIFICATION(IntPtr Cookie);
    private delegate void LDR_DLL_NOTIFICATION_FUNCTION(UInt32 NotificationReason, ref LDR_DLL_NOTIFICATION_DATA NotificationData, IntPtr Context);

    /// <summary>
    /// Counted UTF-16 string. Length is in bytes, so the character count is Length / 2, and the
    /// buffer is read by count rather than up to a terminator.
    /// </summary>
    private struct UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }


    private struct LDR_DLL_LOADED_NOTIFICATION_DATA
    {
        public UInt32 Flags;		//Reserved.
        public IntPtr FullDllName;		//The full path of the DLL module.
        public IntPtr BaseDllName;		//The base file name of the DLL module.
        public IntPtr DllBase;			//A pointer to the base address for the DLL in memory.
        public UInt32 SizeOfImage;		//The size of the DLL image, in bytes.
    };


    private struct LDR_DLL_UNLOADED_NOTIFICATION_DATA
    {
        public UInt32 Flags;            //Reserved.
        public IntPtr FullDllName;	    //The full path of the DLL module.
        public IntPtr BaseDllName;	    //The base file name of the DLL module.
        public IntPtr DllBase;		    //The base address of the DLL in memory.
        public UInt32 SizeOfImage;	    //The size of the DLL image, in bytes.
    }

    /// <summary>
    /// Both views start at offset 0 because the loader passes a single union. The notification
    /// reason decides which view the callback reads.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct LDR_DLL_NOTIFICATION_DATA
    {
        [FieldOffset(0)]
        public LDR_DLL_LOADED_NOTIFICATION_DATA Loaded;

        [FieldOffset(0)]
        public LDR_DLL_UNLOADED_NOTIFICATION_DATA Unloaded;
    };
    /// <summary>
    /// cbStruct is filled with the marshalled size of this struct before each call.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public UInt32 cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public UInt32 dwUIChoice;
        public UInt32 fdwRevocationChecks;
        public UInt32 dwUnionChoice;
        public IntPtr pFile;
        public UInt32 dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public UInt32 dwProvFlags;
        public UInt32 dwUIContext;
        public IntPtr pSignatureSettings;
    }
    /// <summary>
    /// pcwszFilePath is marshalled as a pointer to a native wide string. StructureToPtr allocates
    /// that copy, and DestroyStructure frees it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public UInt32 cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.Struct)] ref Guid pgActionID, ref WINTRUST_DATA pWVTData);
    #endregion

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, uint nSize);


    /// <summary>
    /// Returns true only when WinVerifyTrust reports success. Every other code yields false,
    /// including unsigned, explicitly distrusted and untrusted files.
    /// </summary>
    public static bool VerifyEmbeddedSignature(string sourceFile)
    {
        bool returnValue = false;

        WINTRUST_FILE_INFO fileInformation = new WINTRUST_FILE_INFO();
        fileInformation.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
        fileInformation.pcwszFilePath = sourceFile;
        fileInformation.hFile = IntPtr.Zero;
        fileInformation.pgKnownSubject = IntPtr.Zero;

        // Unmanaged copy of the file info, so that its address can be stored in wvtData.pFile.
        IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(fileInformation));
        Marshal.StructureToPtr(fileInformation, pFile, false);

        WINTRUST_DATA wvtData = new WINTRUST_DATA();
        wvtData.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
        wvtData.pPolicyCallbackData = IntPtr.Zero;
        wvtData.pSIPClientData = IntPtr.Zero;
        wvtData.dwUIChoice = WTD_UI_NONE;
        wvtData.fdwRevocationChecks = WTD_REVOKE_NONE;
        wvtData.dwUnionChoice = WTD_CHOICE_FILE;
        wvtData.pFile = pFile;
        // The verify action leaves state in hWVTStateData that the WTD_STATEACTION_CLOSE call
        // below releases.
        wvtData.dwStateAction = WTD_STATEACTION_VERIFY;
        wvtData.hWVTStateData = IntPtr.Zero;
        wvtData.pwszURLReference = IntPtr.Zero;
        wvtData.dwUIContext = 0;
        wvtData.pSignatureSettings = IntPtr.Zero;

        Guid guidAction = WINTRUST_ACTION_GENERIC_VERIFY_V2;

        // A null window handle together with WTD_UI_NONE means nothing is shown to the user.
        int result = WinVerifyTrust(IntPtr.Zero, ref guidAction, ref wvtData);

        string strResultMsg;

        // The cast to uint lets negative HRESULTs match the uint constants. For example, an int of
        // -2146762496 becomes 0x800B0100, TRUST_E_NOSIGNATURE.
        switch ((uint)result)
        {
            case ERROR_SUCCESS:
                returnValue = true;
                strResultMsg = "The file \"" + sourceFile + "\" is signed and the signature was verified.\n";
                break;

            case TRUST_E_NOSIGNATURE:
                // For the no-signature result, the last Win32 error tells a missing signature, an
                // unknown subject form or an unknown provider apart from other failures.
                uint lastError = (uint)Marshal.GetLastWin32Error();

                if (TRUST_E_NOSIGNATURE == lastError ||
                    TRUST_E_SUBJECT_FORM_UNKNOWN == lastError ||
                    TRUST_E_PROVIDER_UNKNOWN == lastError)
                {
                    strResultMsg = "The file \"" + sourceFile + "\" is not signed.\n";
                }
                else
                {
                    strResultMsg = "An unknown error occurred trying to verify the signature of the \"" + sourceFile + "\" file.\n";
                }

                break;

            case TRUST_E_EXPLICIT_DISTRUST:
                strResultMsg = "The signature is present, but specifically disallowed.\n";
                break;

            case TRUST_E_SUBJECT_NOT_TRUSTED:
                strResultMsg = "The signature is present, but not trusted.\n";
                break;

            case CRYPT_E_SECURITY_SETTINGS:
                strResultMsg = "CRYPT_E_SECURITY_SETTINGS - The hash representing the subject or the publisher wasn't explicitly trusted by the admin and admin policy has disabled user trust. No signature, publisher or timestamp errors.\n";
                break;

            // Any other code is printed in hexadecimal and leaves returnValue false.
            default:
                strResultMsg = String.Format("Error is: 0x{0:X}.\n", result);
                break;
        }

        // The close pass reuses the same struct so the hWVTStateData from the verify pass is
        // released.
        wvtData.dwStateAction = WTD_STATEACTION_CLOSE;
        result = WinVerifyTrust(IntPtr.Zero, ref guidAction, ref wvtData);

        // pFile, and the path string that StructureToPtr copied into it, are freed only after both
        // calls, because wvtData.pFile points into it until the close call has returned.
        Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
        Marshal.FreeHGlobal(pFile);

        return returnValue;
    }

    /// <summary>
    /// Registers MyLdrDllNotification with the loader through ntdll's LdrRegisterDllNotification;
    /// UnregisterDllNotification undoes it.
    /// </summary>
    public static void RegisterForLdrDllNotification()
    {
        // Stored before registering so that ShouldVerifySignature can compare against it from
        // inside the callback.
        WindowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // LOAD_LIBRARY_SEARCH_SYSTEM32 limits the search to the system directory. The handle is
        // kept so UnregisterDllNotification can pass it to FreeLibrary.
        ntDll = LoadLibraryEx("ntdll.dll", IntPtr.Zero, LOAD_LIBRARY_SEARCH_SYSTEM32);

        LDR_REGISTER_DLL_NOTIFICATION LdrRegisterDllNotification = Marshal.GetDelegateForFunctionPointer<LDR_REGISTER_DLL_NOTIFICATION>(
            GetProcAddress(ntDll, "LdrRegisterDllNotification"));
        // Kept in a static field. UnregisterDllNotification checks it for null before calling it.
        LdrUnregisterDllNotif = Marshal.GetDelegateForFunctionPointer<LDR_UNREGISTER_DLL_NOTIFICATION>(
            GetProcAddress(ntDll, "LdrUnregisterDllNotification"));

        // Passes the static delegate field rather than a new delegate. The cookie written here
        // identifies the registration when it is undone.
        LdrRegisterDllNotification(0, ldrDllNotification, IntPtr.Zero, out ldrdllNotifCookie);
    }

    /// <summary>
    /// Called by the loader for DLL loads and unloads. For a load it reads the full path and, if
    /// ShouldVerifySignature selects it, stores the path and its byte length in static fields.
    /// </summary>
    static private void MyLdrDllNotification(UInt32 NotificationReason, ref LDR_DLL_NOTIFICATION_DATA NotificationData, IntPtr Context)
    {
        if (NotificationReason == LDR_DLL_NOTIFICATION_REASON_LOADED)
        {
            UNICODE_STRING us = Marshal.PtrToStructure<UNICODE_STRING>(NotificationData.Loaded.FullDllName);
            // Length / 2 turns the byte count into UTF-16 characters. For example, 80 bytes gives
            // 40 characters.
            string path = Marshal.PtrToStringUni(us.Buffer, us.Length / 2);

            if (ShouldVerifySignature(path))
            {
                ModuleToCheck = path;
                ModuleToCheckLength = us.Length;
            }
        }
        else if (NotificationReason == LDR_DLL_NOTIFICATION_REASON_UNLOADED)
        {
            UNICODE_STRING us = Marshal.PtrToStructure<UNICODE_STRING>(NotificationData.Unloaded.FullDllName);
            string path = Marshal.PtrToStringUni(us.Buffer, us.Length / 2);
        }
    }

    /// <summary>
    /// Returns false for paths under the Windows folder (a case-insensitive prefix match) and for
    /// modules in the same folder as the executable; any other path returns true. An empty
    /// WindowsPath skips the first check.
    /// </summary>
    private static bool ShouldVerifySignature(string modulePath)
    {
        bool bShouldVerifySig = true;

        if (!string.IsNullOrEmpty(WindowsPath) && modulePath.StartsWith(WindowsPath, StringComparison.OrdinalIgnoreCase))
        {
            bShouldVerifySig = false;
        }

        if (bShouldVerifySig)
        {
            StringBuilder sb = new StringBuilder(MAX_PATH);
            // A null module handle gives the path of the process executable, in a buffer of
            // MAX_PATH characters.
            GetModuleFileName(IntPtr.Zero, sb, MAX_PATH);

            string myModulePath = Path.GetDirectoryName(sb.ToString());
            string notifyPath = Path.GetDirectoryName(modulePath);

            // This is an exact directory match only, so a DLL in a subfolder of the executable's
            // folder still returns true.
            if (String.Equals(myModulePath, notifyPath, StringComparison.OrdinalIgnoreCase))
            {
                bShouldVerifySig = false;
            }
        }

        return bShouldVerifySig;
    }

    /// <summary>
    /// Registration state shared by RegisterForLdrDllNotification and UnregisterDllNotification.
    /// Zero or null means nothing is held.
    /// </summary>
    private static IntPtr ntDll = IntPtr.Zero;
    private static LDR_UNREGISTER_DLL_NOTIFICATION LdrUnregisterDllNotif = null;
    private static IntPtr ldrdllNotifCookie = IntPtr.Zero;
    /// <summary>
    /// Held here so that the delegate is not collected while ntdll holds it.
    /// </summary>
    private static LDR_DLL_NOTIFICATION_FUNCTION ldrDllNotification = MyLdrDllNotification;

    /// <summary>
    /// Empty until RegisterForLdrDllNotification or the callback writes them.
    /// </summary>
    static string WindowsPath = "";
    static string ModuleToCheck = "";
    static UInt16 ModuleToCheckLength = 0;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

    [DllImport("kernel32.dll")]
    static extern bool FreeLibrary(IntPtr hModule);

    /// <summary>
    /// Each step runs only if its state is set and resets that state afterwards. A second call, or
    /// a call without a prior registration, therefore does nothing.
    /// </summary>
    public static void UnregisterDllNotification()
    {
        if (LdrUnregisterDllNotif != null && ldrdllNotifCookie != IntPtr.Zero)
        {
            LdrUnregisterDllNotif(ldrdllNotifCookie);
            ldrdllNotifCookie = IntPtr.Zero;
        }

        if (ntDll != IntPtr.Zero)
        {
            FreeLibrary(ntDll);
            ntDll = IntPtr.Zero;
        }
    }
}
