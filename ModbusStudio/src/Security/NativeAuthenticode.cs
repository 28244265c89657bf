/*
 * Verify checks one file's Authenticode signature through WinVerifyTrust. It copies a file-info
 * block into unmanaged memory, points a WintrustData at that block, and turns any nonzero result
 * into an IOException that names the path and the code. Native code reads both structs, so their
 * field order and field types must keep matching the native layouts.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ModbusStudio.Security;

/// <summary>
/// Authenticode verification through WinVerifyTrust. Windows-only, like the rest of driver setup.
/// </summary>
public static class NativeAuthenticode
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2

    /// <summary>
    /// Unicode marshals Path as a pointer to a wide-character string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public int Size;
        public string Path;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// LPStruct passes the Guid by pointer, which is how the native action parameter takes it.
    /// ExactSpelling suits an export that has no A or W suffix.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WintrustData data);

    public static void Verify(string path)
    {
        var file = new WintrustFileInfo { Size = Marshal.SizeOf<WintrustFileInfo>(), Path = System.IO.Path.GetFullPath(path) };
        var pointer = Marshal.AllocHGlobal(file.Size);
        // Copying into native memory also allocates a native copy of Path. That is why
        // DestroyStructure runs before FreeHGlobal in the finally block.
        Marshal.StructureToPtr(file, pointer, false);
        try
        {
            // WTD_UI_NONE (2) and WTD_CHOICE_FILE (1); INVALID_HANDLE_VALUE as the window means
            // there is no interactive user to ask.
            var data = new WintrustData { Size = Marshal.SizeOf<WintrustData>(), UiChoice = 2, UnionChoice = 1, File = pointer };
            // Zero is the only success value; every other code is reported in hex.
            var result = WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
            if (result != 0) throw new IOException($"The signature of {path} is not valid or not trusted (WinVerifyTrust 0x{result:X8}).");
        }
        finally
        {
            Marshal.DestroyStructure<WintrustFileInfo>(pointer);
            Marshal.FreeHGlobal(pointer);
        }
    }
}
