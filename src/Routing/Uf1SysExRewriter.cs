namespace ControllerHelper.Routing;

/// <summary>
/// Normalizes the Mackie SysEx header on bridge → UF1 output: when the fifth byte
/// (the model id) is 0x15 it is rewritten to 0x14. All other messages are copied verbatim.
/// </summary>
public static class Uf1SysExRewriter
{
    /// <summary>Returns a byte[] with the fifth byte normalized 0x15 → 0x14; other messages copied verbatim.</summary>
    public static byte[] Rewrite(ReadOnlySpan<byte> bytes)
    {
        // Requires at least 6 bytes and the 00 00 66 prefix; a lone 0x15 elsewhere is untouched.
        if (bytes.Length >= 6
            && bytes[0] == 0xF0
            && bytes[1] == 0x00 && bytes[2] == 0x00 && bytes[3] == 0x66
            && bytes[4] == 0x15)
        {
            // Always returns a fresh array, so callers may keep or modify it.
            var b = bytes.ToArray();
            b[4] = 0x14;
            return b;
        }
        return bytes.ToArray();
    }
}
