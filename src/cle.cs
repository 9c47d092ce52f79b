namespace SelbeRix
{
    /// <summary>
    /// Firmware file keys of this build, made up for it: "\0" + CLE is the 32-byte AES-256 key of
    /// .hff files, CLE_KR the RC4 key of the encoded firmware image.
    /// </summary>
    internal static class cle
    {
        internal const string CLE = "SelbeRix-build-hff-key-31-chars";
        internal const string CLE_KR = "SelbeRix-build-image-key";
    }
}
