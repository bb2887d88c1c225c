using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MailPreviewer.Licensing;

/// <summary>
/// Kod instalacji pokazywany w oknie licencji: the first 16 hex digits of the SHA-256 of
/// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, as XXXX-XXXX-XXXX-XXXX.
/// </summary>
public static class MachineCode
{
    /// <summary>False when the value cannot be read, and off Windows.</summary>
    public static bool TryReadLocal(out string code)
    {
        code = string.Empty;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is not string guid || string.IsNullOrWhiteSpace(guid))
            {
                return false;
            }

            var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(guid.Trim())));
            code = $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
