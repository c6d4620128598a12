/*
 * Keeps an in-memory, signature-checked release manifest for the NTH DLL and uses it to install,
 * detect and remove winhttp.dll in a game folder. Manifests enter through Accept, which verifies
 * them via ParseManifest and publishes the result in _latest; LoadCached can seed that from a
 * cached copy. KnownDlls and KnownHashes are derived from Baseline plus whatever release is
 * current, so detection and conflict checks widen once a manifest is accepted. Install and
 * Uninstall both resolve the folder, refuse while the game runs, and compare the existing
 * winhttp.dll hash before and just before touching the file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MineNex;

/// <summary>
/// Parsed release; ParseManifest guarantees at least one build keyed "win" or "wine" and lowercase
/// SHA-256 strings throughout.
/// </summary>
internal sealed record NthRelease(
    string Version,
    string Published,
    IReadOnlyDictionary<string, NthBuild> Builds,
    string Notes,
    IReadOnlyList<NthDll> History)
{
    /// <summary>
    /// Selects the build for the current platform, so a manifest carrying only the other variant
    /// makes this throw rather than return null.
    /// </summary>
    internal NthBuild Build => Builds.TryGetValue(NthInstaller.Variant, out var build)
        ? build : throw new InvalidDataException($"Chưa có bản NTH {Version} cho nền tảng này.");

    /// <summary>
    /// Describes the platform DLL under the release's version, in the same shape used for history
    /// entries and Baseline.
    /// </summary>
    internal NthDll Dll => new(Version, Build.DllSize, Build.DllSha256);
}

internal static class NthInstaller
{
    // The manifest public key is embedded.
    internal static readonly Version MinimumVersion = new(1, 2, 0);
    /// <summary>
    /// Always part of KnownDlls, so a 1.1.0 install is recognised even before any manifest is
    /// accepted.
    /// </summary>
    internal static readonly NthDll Baseline = new(
        "1.1.0", 1_507_840, "86f5a795c4b28e4aa81fcf590c7c73dc7ac21284be2f59fb6889700a81cadc31");
    /// <summary>
    /// X and Y coordinates of the P-256 public point that ParseManifest checks signatures against.
    /// </summary>
    private static readonly byte[] ManifestKeyX = Convert.FromHexString(
        "b29dfa41750c365e78676d902a0385fa15bb2161e3d5d426824fb133d77c46ce");
    private static readonly byte[] ManifestKeyY = Convert.FromHexString(
        "1acc480b052f45550a5716fd8194982b9da29d8e8a2f64bcc392aeb0afc1de57");
    /// <summary>
    /// Limit on the raw JSON character count, checked before any parsing.
    /// </summary>
    private const int MaxManifestLength = 256 * 1024;
    /// <summary>
    /// Written only through Volatile.Write in Accept and read through Latest, so readers on other
    /// threads see a fully built release.
    /// </summary>
    private static NthRelease? _latest;

    internal static string Variant
        => OperatingSystem.IsWindows() ? "win" : "wine";

    /// <summary>
    /// May be null until Accept or LoadCached succeeds.
    /// </summary>
    internal static NthRelease? Latest => Volatile.Read(ref _latest);

    internal static IReadOnlyList<NthDll> KnownDlls
    {
        get
        {
            // Order matters: Baseline, then history, then current builds; InstalledVersion takes
            // the last hash match, so current-release entries win over older ones with the same
            // hash.
            var dlls = new List<NthDll> { Baseline };
            if (Latest is { } release)
            {
                dlls.AddRange(release.History);
                dlls.AddRange(release.Builds.Values.Select(b =>
                    new NthDll(release.Version, b.DllSize, b.DllSha256)));
            }
            return dlls;
        }
    }

    /// <summary>
    /// Case-insensitive, whereas IsSha256 and Hash already keep manifest and computed hashes
    /// lowercase.
    /// </summary>
    internal static IReadOnlySet<string> KnownHashes
        => KnownDlls.Select(d => d.DllSha256).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Requires exactly 64 lowercase hex digits; "ABC…" in uppercase is rejected even though it is
    /// valid hex.
    /// </summary>
    private static bool IsSha256(string value)
        => value.Length == 64 && value.All(Uri.IsHexDigit) && value == value.ToLowerInvariant();
    /// <summary>
    /// Missing properties or non-string values throw rather than defaulting.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? "" : throw Bad();
    /// <summary>
    /// Accepts only positive integers that fit in a long, so zero sizes or a schema of 0 fail here.
    /// </summary>
    private static long Num(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
           && p.TryGetInt64(out var v) && v > 0 ? v : throw Bad();
    private static InvalidDataException Bad() => new("Thông tin phát hành NTH không hợp lệ.");

    /// <summary>
    /// Restricts to three dotted parts of 1–4 digits, e.g. "1.2.0"; a fourth part or a suffix like
    /// "1.2.0-beta" throws.
    /// </summary>
    private static Version ParseVersion(string text)
    {
        if (!Regex.IsMatch(text, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$")) throw Bad();
        return Version.Parse(text);
    }

    /// <summary>
    /// Validates each history entry's version and hash format; the parsed version is discarded,
    /// only the check matters.
    /// </summary>
    private static NthDll ParseDll(JsonElement e)
    {
        var dll = new NthDll(Str(e, "version"), Num(e, "dllSize"), Str(e, "dllSha256"));
        ParseVersion(dll.Version);
        if (!IsSha256(dll.DllSha256)) throw Bad();
        return dll;
    }

    // Returns a new manifest without mutating Latest.
    internal static NthRelease ParseManifest(string json)
    {
        // Outer JSON is an envelope of base64 "payload" and "signature"; only the payload bytes
        // are signed and then parsed.
        if (json.Length > MaxManifestLength) throw Bad();
        byte[] payload;
        byte[] sig;
        using (var doc = JsonDocument.Parse(json))
        {
            payload = Convert.FromBase64String(Str(doc.RootElement, "payload"));
            sig = Convert.FromBase64String(Str(doc.RootElement, "signature"));
        }
        using (var key = ECDsa.Create(new ECParameters
        {
            // Do not supply a private scalar D in src. The app only verifies the public point.
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new() { X = ManifestKeyX, Y = ManifestKeyY }
        }))
        {
            // Signature must be the 64-byte r‖s form over SHA-256 of the exact payload bytes; any
            // other length is rejected before verification.
            if (sig.Length != 64 ||
                !key.VerifyData(payload, sig, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw new InvalidDataException("Chữ ký thông tin phát hành NTH không hợp lệ.");
        }

        using var p = JsonDocument.Parse(payload);
        var r = p.RootElement;
        // Product and schema checks run on the signed payload, so an envelope alone cannot change
        // them.
        if (Str(r, "product") != "nth-dll" || Num(r, "schema") != 1) throw Bad();
        var version = Str(r, "version");
        // Versions below 1.2.0 are refused even when correctly signed.
        if (ParseVersion(version) < MinimumVersion) throw Bad();
        if (!r.TryGetProperty("history", out var historyValue) ||
            historyValue.ValueKind != JsonValueKind.Array) throw Bad();
        // An empty history array is allowed; one malformed entry fails the whole manifest.
        var history = historyValue.EnumerateArray().Select(ParseDll).ToList();

        if (!r.TryGetProperty("builds", out var builds) || builds.ValueKind != JsonValueKind.Object)
            throw Bad();
        var parsed = new Dictionary<string, NthBuild>(StringComparer.Ordinal);
        foreach (var build in builds.EnumerateObject())
        {
            var file = Str(build.Value, "file");
            // For version 1.3.0 the win build must be "nth-1.3.0.zip" and the wine build
            // "nth-1.3.0-wine.zip"; unknown build names are rejected on the next line.
            var expected = build.Name == "win" ? $"nth-{version}.zip" : $"nth-{version}-{build.Name}.zip";
            if (build.Name is not ("win" or "wine") || file != expected) throw Bad();
            var b = new NthBuild(file, Num(build.Value, "zipSize"), Str(build.Value, "zipSha256"),
                Num(build.Value, "dllSize"), Str(build.Value, "dllSha256"));
            if (!IsSha256(b.ZipSha256) || !IsSha256(b.DllSha256)) throw Bad();
            // If the payload repeats a build key, the later entry overwrites the earlier one.
            parsed[build.Name] = b;
        }
        // An empty builds object is rejected, so every accepted release has at least one build.
        if (parsed.Count == 0) throw Bad();
        return new(version, Str(r, "published"), parsed, Str(r, "notes"), history);
    }

    // Only this in-memory commit updates availability. File I/O is optional and cannot change it.
    internal static NthRelease Accept(string json, string? cachePath)
    {
        var release = ParseManifest(json);
        // Only a strictly newer held release is kept; an equal version replaces it, e.g. holding
        // 1.3.0 and receiving 1.2.5 returns 1.3.0 and writes no cache.
        if (Latest is { } current && Version.Parse(current.Version) > Version.Parse(release.Version))
            return current;
        // Published before the cache write, so a failing disk cannot undo it.
        Volatile.Write(ref _latest, release);
        if (cachePath is not null)
        {
            // Cache failure cannot become a false offline state after the memory commit.
            try { Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!); File.WriteAllText(cachePath, json); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return release;
    }

    internal static void LoadCached(string cachePath)
    {
        // The cache is consulted only when nothing is in memory yet, so it never overrides a
        // release accepted from elsewhere.
        if (Latest is not null) return;
        // Passing null stops Accept from rewriting the file it just read; signature and parse
        // errors are swallowed here.
        try { if (File.Exists(cachePath)) Accept(File.ReadAllText(cachePath), null); }
        catch (Exception) { /* corrupt cache must remain recoverable offline */ }
    }

    internal static bool IsGameFolder(string folder)
        => File.Exists(Path.Combine(folder, "nshm.exe")) &&
           File.Exists(Path.Combine(folder, "UnityPlayer.dll")) &&
           Directory.Exists(Path.Combine(folder, "nshm_Data"));

    internal static string? ResolveGameFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        // Normalises to a full path without a trailing separator, so "C:\nshm\" and "C:\nshm"
        // resolve alike.
        var selected = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (IsGameFolder(selected)) return selected;
        // Falls back to a "game" subfolder, letting the user pick either the parent or the game
        // folder itself.
        var nested = Path.Combine(selected, "game");
        return IsGameFolder(nested) ? nested : null;
    }

    internal static string RequireGameFolder(string? folder)
        => ResolveGameFolder(folder) ?? throw new InvalidOperationException(
            "Chọn thư mục nshm chứa game\\nshm.exe, hoặc thư mục game chứa nshm.exe, UnityPlayer.dll và nshm_Data.");

    internal static string Hash(string path)
    {
        using var file = File.OpenRead(path);
        // Lowercased to match the form IsSha256 demands of manifest hashes.
        return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
    }

    internal static string InstalledVersion(string folder)
    {
        try
        {
            var resolved = ResolveGameFolder(folder);
            var winhttp = resolved is null ? null : Path.Combine(resolved, "winhttp.dll");
            if (winhttp is null || !File.Exists(winhttp)) return "";
            var size = new FileInfo(winhttp).Length;
            // Size is checked first so unrelated files of a different length are rejected without
            // hashing.
            var possible = KnownDlls.Where(d => d.DllSize == size).ToList();
            if (possible.Count == 0) return "";
            var hash = Hash(winhttp);
            // If the file matches the other platform's build of the latest release but not this
            // platform's, it reports nothing installed instead of a version.
            if (Latest is { } latest
                && latest.Builds.TryGetValue(Variant, out var current)
                && current.DllSha256 != hash
                && latest.Builds.Values.Any(b => b.DllSha256 == hash)) return "";
            // Returns "" when no known entry has this hash, and any I/O or access failure below
            // also yields "".
            return possible.LastOrDefault(d => d.DllSha256 == hash)?.Version ?? "";
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    internal static bool IsInstalled(string folder) => InstalledVersion(folder) != "";
    internal static bool IsReleaseDll(string path, NthDll dll)
        => File.Exists(path) && new FileInfo(path).Length == dll.DllSize && Hash(path) == dll.DllSha256;

    // Throws when winhttp.dll is unknown/conflicting. Running is reported as blocked.
    internal static string? CheckTarget(string folder, Func<bool> isRunning)
    {
        // Order: resolve folder, refuse while running, then inspect the target; returns null when
        // no winhttp.dll exists, otherwise its known hash.
        folder = RequireGameFolder(folder);
        if (isRunning()) throw new InvalidOperationException(
            "Game đang chạy. Hãy thoát nshm.exe trước khi cài hoặc gỡ Việt hoá.");
        var target = Path.Combine(folder, "winhttp.dll");
        if (!File.Exists(target)) return null;
        var hash = Hash(target);
        if (!KnownHashes.Contains(hash)) throw new InvalidOperationException(
            "Xung đột: winhttp.dll không thuộc bản NTH đã biết. Launcher sẽ không ghi đè hoặc xoá file của mod khác.");
        return hash;
    }

    internal static bool Install(string folder, string sourceDll, NthDll release, Func<bool> isRunning)
    {
        folder = RequireGameFolder(folder);
        var expected = CheckTarget(folder, isRunning);
        if (!IsReleaseDll(sourceDll, release))
            throw new InvalidDataException($"DLL không đúng kích thước hoặc SHA-256 của NTH {release.Version}.");
        // Comparing with the hash from CheckTarget makes a repeat install of the same release a
        // no-op returning false.
        if (expected == release.DllSha256) return false; // already this signed release

        var target = Path.Combine(folder, "winhttp.dll");
        // Random names beside the target keep staging and backup on the same volume as winhttp.dll
        // for the Move and Replace below.
        var staged = target + ".nth-" + Guid.NewGuid().ToString("N") + ".tmp";
        var backup = target + ".nth-" + Guid.NewGuid().ToString("N") + ".bak";
        var committed = false;
        try
        {
            // Copy then verify beside the target. Never use a fixed temp/backup name.
            File.Copy(sourceDll, staged, false);
            if (!IsReleaseDll(staged, release)) throw new InvalidDataException("File tạm không khớp SHA-256.");

            // Recheck inside the same operation, immediately before replace/move.
            if (CheckTarget(folder, isRunning) != expected)
                throw new IOException("winhttp.dll đã thay đổi trong lúc cài. Đã huỷ thao tác.");
            // With no prior file, Move without overwrite fails if a winhttp.dll appeared
            // meanwhile; otherwise Replace keeps the old file as the backup.
            if (expected is null) File.Move(staged, target, false);
            else File.Replace(staged, target, backup);
            // Marks that the target has been altered, which decides whether the catch block rolls
            // back.
            committed = true;

            if (!IsReleaseDll(target, release)) throw new InvalidDataException("Kiểm tra SHA-256 sau cài thất bại.");
            // The verified install no longer needs the old DLL, so no backup is left per update.
            File.Delete(backup);
            return true;
        }
        catch
        {
            // Rollback is skipped while the game runs; either way the original exception is
            // rethrown and the finally removes the staged copy.
            if (committed && !isRunning())
            {
                // Restores the previous DLL from backup, or removes a freshly created one when
                // there was none before.
                if (expected is not null && File.Exists(backup)) File.Replace(backup, target, null);
                else if (expected is null && File.Exists(target)) File.Delete(target);
            }
            throw;
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }

    internal static bool Uninstall(string folder, Func<bool> isRunning)
    {
        folder = RequireGameFolder(folder);
        // Only a DLL whose hash is known is deleted; an absent file returns false and an unknown
        // one throws in CheckTarget.
        var expected = CheckTarget(folder, isRunning);
        if (expected is null) return false;
        var target = Path.Combine(folder, "winhttp.dll");
        // Second check just before deletion aborts if the file or game state changed since the
        // first.
        if (CheckTarget(folder, isRunning) != expected) throw new IOException(
            "winhttp.dll đã thay đổi. Đã huỷ gỡ cài đặt.");
        File.Delete(target);
        return true;
    }
}
