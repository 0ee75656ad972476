/*
 * Encrypts and decrypts byte arrays with Windows DPAPI through direct crypt32 calls, tied to the
 * current Windows user. Protect and Unprotect both go through Run. Run pins the managed input and
 * entropy arrays and passes them as DATA_BLOBs. It then copies the native output into a new
 * managed array and wipes and frees the native buffer. The same entropy must be given in both
 * directions, or decryption fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SollaVan.Core;

/// <summary>DPAPI CurrentUser — Crypt32/kernel32 P/Invoke. Yalnız Windows.</summary>
internal static class Dpapi
{
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string? szDataDescr, ref DATA_BLOB pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, nint ppszDataDescr, ref DATA_BLOB pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    /// <summary>
    /// Makes the crypt32 call fail instead of showing a prompt, so it never blocks waiting on UI.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    public static byte[] Protect(byte[] data, byte[] entropy) => Run(data, entropy, protect: true);
    public static byte[] Unprotect(byte[] data, byte[] entropy) => Run(data, entropy, protect: false);

    private static byte[] Run(byte[] data, byte[] entropy, bool protect)
    {
        // Pinning keeps both arrays at fixed addresses while crypt32 reads them through raw
        // pointers. The handles are released in the finally block.
        var hIn = GCHandle.Alloc(data, GCHandleType.Pinned);
        var hEnt = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        var @out = new DATA_BLOB();
        try
        {
            var din = new DATA_BLOB { cbData = data.Length, pbData = hIn.AddrOfPinnedObject() };
            var ent = new DATA_BLOB { cbData = entropy.Length, pbData = hEnt.AddrOfPinnedObject() };
            bool ok = protect
                ? CryptProtectData(ref din, "SollaVan", ref ent, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, ref @out)
                : CryptUnprotectData(ref din, 0, ref ent, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, ref @out);
            // SetLastError = true on the imports is what lets GetLastWin32Error report the crypt32
            // failure code here.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[@out.cbData];
            Marshal.Copy(@out.pbData, result, 0, @out.cbData);
            return result;
        }
        finally
        {
            // çıktı tamponunu serbest bırakmadan önce sıfırla
            if (@out.pbData != 0)
            {
                for (int i = 0; i < @out.cbData; i++) Marshal.WriteByte(@out.pbData, i, 0);
                LocalFree(@out.pbData);
            }
            hIn.Free(); hEnt.Free();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB { public int cbData; public nint pbData; }
}
