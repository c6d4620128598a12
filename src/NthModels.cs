namespace MineNex
{
    /// <summary>One NTH DLL: version, size and SHA-256 hash.</summary>
    internal sealed record NthDll(string Version, long DllSize, string DllSha256);

    /// <summary>
    /// A single build entry: the archive file plus its recorded archive and
    /// DLL sizes and hashes.
    /// </summary>
    internal sealed record NthBuild(
        string File,
        long ZipSize,
        string ZipSha256,
        long DllSize,
        string DllSha256);
}
