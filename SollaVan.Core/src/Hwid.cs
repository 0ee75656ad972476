/*
 * Derives a machine identifier as the lowercase hex SHA-256 of a salted string. The string is
 * built from the registry's machine GUID and the first CPU's name and identifier.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SollaVan.Core;

public static class Hwid
{
    public const string Salt = "TelderenMT2.Launcher.HWID.v1|7f3c1e9a";

    public static string Get() => Value.Value;

    public static string Compute(string machineGuid, string cpuName, string cpuId)
    {
        var vs = ""; // VolumeSerial kasten boş — C: taşınınca HWID değişmesin
        var s = $"{Salt}|mg={machineGuid}|vs={vs}|cpu={(cpuName ?? "").Trim()}|cpuid={(cpuId ?? "").Trim()}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    }

    /// <summary>
    /// Computed lazily, once per process. A registry value that cannot be read contributes an empty
    /// field rather than failing.
    /// </summary>
    private static readonly Lazy<string> Value = new(() => Compute(
        ReadReg(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid") ?? "",
        ReadReg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") ?? "",
        ReadReg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Identifier") ?? ""));

    private static string? ReadReg(string path, string name)
    {
        try
        {
            // Always reads the 64-bit registry view, so a 32-bit process sees the same keys as a
            // 64-bit one. A missing key or value yields null.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(path);
            return k?.GetValue(name)?.ToString();
        }
        catch { return null; }
    }
}
