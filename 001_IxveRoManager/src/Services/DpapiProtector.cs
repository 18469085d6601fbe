using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace IxveRo.Manager.Services;

/// <summary>
/// Seals local proxy-server passwords with the Windows Data Protection API (DPAPI):
/// the ciphertext is bound to the current OS user account, so only code running
/// <b>as that same user</b> can unseal it. Sealed values carry the "dpapi:" prefix.
///
/// Not covered: an attacker who already runs code as your Windows user can unseal it —
/// that's inherent to any same-user mechanism.
/// </summary>
public static class DpapiProtector
{
    /// <summary>
    /// The prefix marks sealed values. Unprotect returns null for anything without it, so a stored
    /// plaintext value never comes back as a password.
    /// </summary>
    private const string Prefix = "dpapi:";
    // Without CRYPTPROTECT_UI_FORBIDDEN a service/background process could pop an
    // invisible consent dialog; we always want a hard, non-interactive failure instead.
    private const uint CryptProtectUiForbidden = 0x1;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn,
        string? szDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        uint dwFlags,
        out DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn,
        IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        uint dwFlags,
        out DataBlob pDataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>DPAPI-seals a non-empty plaintext. Empty or null yields an empty string
    /// (an absent password means "no credentials", which must stay representable).</summary>
    /// <exception cref="InvalidOperationException">The OS refused to seal. We never fall
    /// back to plaintext.</exception>
    public static string Protect(string? plaintext)
    {
        if (string.IsNullOrEmpty(plaintext))
            return string.Empty;

        // These UTF-8 bytes are cleared in the finally block even when sealing throws.
        var bytes = Encoding.UTF8.GetBytes(plaintext);
        var input = new DataBlob { cbData = bytes.Length, pbData = Marshal.AllocHGlobal(bytes.Length) };
        var output = new DataBlob();
        try
        {
            Marshal.Copy(bytes, 0, input.pbData, bytes.Length);
            // No extra entropy is passed, so sealing depends only on the current user. The
            // description string is stored inside the blob.
            if (!CryptProtectData(ref input, "IxveRoProxy", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    CryptProtectUiForbidden, out output))
            {
                throw new InvalidOperationException(
                    $"Windows DPAPI CryptProtectData failed (Win32 error {Marshal.GetLastWin32Error()}).");
            }

            var cipher = new byte[output.cbData];
            Marshal.Copy(output.pbData, cipher, 0, output.cbData);
            return Prefix + Convert.ToBase64String(cipher);
        }
        finally
        {
            // The input came from AllocHGlobal and goes back through FreeHGlobal. The output is
            // allocated by DPAPI and must be released with LocalFree.
            Array.Clear(bytes);
            Marshal.FreeHGlobal(input.pbData);
            if (output.pbData != IntPtr.Zero)
                LocalFree(output.pbData);
        }
    }

    /// <summary>Unseals a DPAPI ciphertext. Returns null when <paramref name="stored"/>
    /// does not carry the DPAPI prefix or the current user cannot open it — callers
    /// treat that the same as no credentials.</summary>
    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return null;
        // The match is ordinal and case-sensitive, so "DPAPI:" is rejected.
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
            return null;

        byte[] cipher;
        try
        {
            // Malformed base64 and a bare "dpapi:" with no payload both return null instead of
            // throwing.
            cipher = Convert.FromBase64String(stored[Prefix.Length..]);
        }
        catch (FormatException)
        {
            return null;
        }
        if (cipher.Length == 0)
            return null;

        var input = new DataBlob { cbData = cipher.Length, pbData = Marshal.AllocHGlobal(cipher.Length) };
        var output = new DataBlob();
        try
        {
            Marshal.Copy(cipher, 0, input.pbData, cipher.Length);
            if (!CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    CryptProtectUiForbidden, out output))
            {
                // A blob sealed by another user or machine, or a damaged one, fails here and is
                // reported as null.
                return null;
            }

            var plain = new byte[output.cbData];
            Marshal.Copy(output.pbData, plain, 0, output.cbData);
            try
            {
                return Encoding.UTF8.GetString(plain);
            }
            finally
            {
                // The decoded byte copy is cleared, but the returned string stays in memory.
                Array.Clear(plain);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(input.pbData);
            if (output.pbData != IntPtr.Zero)
                LocalFree(output.pbData);
        }
    }

    /// <summary>
    /// The layout must match DATA_BLOB: a 32-bit count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;
    }
}
