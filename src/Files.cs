/*
 * Supplies the data shapes and the disk and format helpers behind the update engine. Format.Verify
 * checks an envelope's RSA signature, parses the catalog and validates each entry against a
 * per-channel whitelist and Disk.Safe's name rules. Disk provides strict UTF-8 JSON, flushed
 * atomic writes, SHA-256 hashing and path resolution that refuses reparse points. Layout and
 * Config locate a per-game data folder and load a configuration whose URLs must be HTTPS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Ixrirel {
/// <summary>
/// path is '/'-separated and relative to the install folder; sha256 is 64 lowercase hex digits, the
/// form Disk.Hex produces.
/// </summary>
public sealed class Entry {
    public string path, sha256;
    public long size;
}

/// <summary>
/// sequence must be positive and is compared with the installed one to refuse older manifests.
/// </summary>
public sealed class Catalog {
    public int schema;
    public long sequence;
    public string channel;
    public Entry[] files;
}

/// <summary>
/// Both fields are base64: payload holds the catalog JSON, and signature is an RSA SHA-256
/// signature over the decoded payload bytes.
/// </summary>
public sealed class Envelope { public string payload, signature; }

public sealed class Config { public string feed, website, discord, news, status;
    public static Config Read(string home) {
        Config c = Disk.Read<Config>(Path.Combine(home, "launcher.json"));
        foreach (string url in new[] { c.feed, c.website, c.discord, c.news, c.status }) SecureUrl(url);
        // Addresses are resolved relative to feed, and a base without a trailing slash would have
        // its last segment replaced.
        if (!c.feed.EndsWith("/") || new Uri(c.feed).Query.Length != 0) throw new InvalidDataException("Adresa canalului trebuie să se termine cu /.");
        return c;
    }
    public static Uri SecureUrl(string value) {
        Uri url;
        // A null value fails TryCreate and throws here, as does any URL with user info or a
        // fragment.
        if (!Uri.TryCreate(value, UriKind.Absolute, out url) || url.Scheme != "https" || url.UserInfo.Length > 0 || url.Fragment.Length > 0)
            throw new InvalidDataException("Este necesară o adresă HTTPS.");
        return url;
    }
}

public static class Disk {
    /// <summary>
    /// Writes no byte order mark and throws on invalid bytes when decoding.
    /// </summary>
    public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    public static byte[] Encode(object value) { return Utf8.GetBytes(Json().Serialize(value)); }
    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 12582912, RecursionLimit = 24 }; }
    public static T Decode<T>(byte[] data) { return Json().Deserialize<T>(Utf8.GetString(data).TrimStart('\uFEFF')); }
    public static T Read<T>(string path) { return Decode<T>(File.ReadAllBytes(path)); }
    /// <summary>
    /// Writes and flushes a uniquely named temp beside path, then swaps it in, so readers see the
    /// old or the new bytes entirely; the temp is removed if a step fails.
    /// </summary>
    public static void Atomic(string path, byte[] bytes) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    public static string Hash(string path) {
        using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan))
        using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(input));
    }
    /// <summary>
    /// The length check runs first, so a file of the wrong size is rejected without hashing; a
    /// missing file yields false.
    /// </summary>
    public static bool Matches(string path, Entry e) { return File.Exists(path) && new FileInfo(path).Length == e.size && Hash(path) == e.sha256; }
    /// <summary>
    /// CreateNew fails if dest exists, so callers delete it first.
    /// </summary>
    public static void CopyDurable(string source, string dest) { using (FileStream input = File.OpenRead(source)) using (FileStream output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); } }
    /// <summary>
    /// A missing path passes, so it can be checked before being created.
    /// </summary>
    public static void NoLink(string p) { try { if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Legătură de fișiere refuzată: " + p); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } }
    /// <summary>
    /// Each '/'-separated segment is limited to letters, digits, underscore, dot, space and hyphen,
    /// may not start with a space or end with a dot or space, and may not be a device name even
    /// with an extension. ".." ends with a dot and empty segments fail the pattern, so no segment
    /// climbs above root. Each prefix is checked for reparse points. Example: "pack/a.pak" passes;
    /// "pack/../x" and "NUL.txt" throw.
    /// </summary>
    public static string Safe(string root, string relative) {
        if (string.IsNullOrEmpty(relative) || relative.Length > 220) throw new InvalidDataException("Cale invalidă.");
        string full = Path.GetFullPath(root); NoLink(full);
        foreach (string part in relative.Split('/')) if (!Regex.IsMatch(part, "\\A[A-Za-z0-9_. -]+\\z") || part.StartsWith(" ") || part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Nume de fișier refuzat: " + relative);
            else { full = Path.Combine(full, part); NoLink(full); }
        return full;
    }
}

public static class Format {
    static readonly string[] RootFiles = "metin2client.exe config.exe d3dx9_43.dll devil.dll granny2_x64.dll mss64.dll msvcp140.dll python27.dll python27.dll.2.config vcruntime140.dll vcruntime140_1.dll WebView2Loader.dll packs.json locale_list.txt".Split(' ');
    public static readonly string[] GameDirs = { "BGM", "lib", "licenses", "miles", "Microsoft.VC90.CRT", "pack" };
    public static bool OnFeed(string channel, string path) { if (channel=="launcher") return path=="Ixrirel.Patcher.exe"; return path.StartsWith("pack/", StringComparison.OrdinalIgnoreCase) && Path.GetExtension(path).Equals(".pak", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// pack and Microsoft.VC90.CRT allow one level only, so "pack/x.pak" passes and
    /// "pack/sub/x.pak" fails, while lib, BGM, licenses and miles accept deeper paths. Unknown
    /// channels allow nothing.
    /// </summary>
    public static bool Allowed(string channel, string path) {
        if (channel=="launcher") return path=="Ixrirel.Patcher.exe";
        if (channel != "game") return false;
        if (RootFiles.Contains(path, StringComparer.OrdinalIgnoreCase)) return true;
        string[] p = path.ToLowerInvariant().Split('/'); if (p.Length < 2) return false; string e = Path.GetExtension(path).ToLowerInvariant();
        if ((p[0]=="pack" && p.Length==2 && e==".pak") || (p[0]=="bgm" && (e==".mp3" || e==".ogg")) || (p[0]=="lib" && (e==".py" || e==".pyc" || e==".pyd")) ||
            (p[0]=="licenses" && e==".txt") || (p[0]=="miles" && (e==".asi" || e==".m3d" || e==".flt")) || (p[0]=="microsoft.vc90.crt" && p.Length==2 && (e==".dll" || e==".manifest"))) return true;
        return false;
    }
    /// <summary>
    /// Duplicates are detected ignoring case, so two entries cannot name the same file on a
    /// case-insensitive disk. Resolving under the temp folder applies Disk.Safe's name rules
    /// without touching the install folder.
    /// </summary>
    public static void Validate(Catalog c) {
        if (c == null || c.schema != 1 || c.sequence <= 0 || (c.channel != "game" && c.channel != "launcher") || c.files == null || c.files.Length > 30000) throw new InvalidDataException("Manifest invalid.");
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Entry e in c.files) {
            if (e == null || string.IsNullOrEmpty(e.path) || !Allowed(c.channel, e.path) || !seen.Add(e.path) ||
                e.size < 0 || e.size > 34359738368L || !Regex.IsMatch(e.sha256 ?? "", "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("Intrare invalidă în manifest.");
            Disk.Safe(Path.GetTempPath(), e.path);
        }
        if (!seen.Contains(c.channel == "game" ? "metin2client.exe" : "Ixrirel.Patcher.exe")) throw new InvalidDataException("Lipsește executabilul din manifest.");
    }
    public static string PublicKey() { using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Ixrirel.PublicKey")) using (StreamReader r = new StreamReader(s)) return r.ReadToEnd(); }
    /// <summary>
    /// Imports the key into an ephemeral, unpersisted provider and disposes it before rejecting
    /// keys under 3072 bits.
    /// </summary>
    public static RSACryptoServiceProvider Provider(string key) { RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }) { PersistKeyInCsp = false }; rsa.FromXmlString(key); if (rsa.KeySize < 3072) { rsa.Dispose(); throw new CryptographicException("Cheie RSA prea scurtă."); } return rsa; }
    /// <summary>
    /// The signature is checked over the raw payload before the catalog is parsed, and the catalog
    /// must then name the requested channel.
    /// </summary>
    public static Catalog Verify(byte[] signed, string channel, string key) {
        Envelope envelope = Disk.Decode<Envelope>(signed); byte[] data = Convert.FromBase64String(envelope.payload);
        using (RSACryptoServiceProvider rsa = Provider(key)) if (!rsa.VerifyData(data, "SHA256", Convert.FromBase64String(envelope.signature))) throw new CryptographicException("Semnătura manifestului este invalidă.");
        Catalog c = Disk.Decode<Catalog>(data); Validate(c); if (c.channel != channel) throw new InvalidDataException("Canal greșit."); return c;
    }
}

public static class Layout {
    /// <summary>
    /// Spellings of the game path differing only in case or a trailing separator map to one folder,
    /// named by the first 24 hex digits of the normalised path's SHA-256.
    /// </summary>
    public static string Home(string game) { string full = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant(); string id; using (SHA256 h = SHA256.Create()) id = Disk.Hex(h.ComputeHash(Disk.Utf8.GetBytes(full))).Substring(0, 24); string path = Disk.Safe(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixrirel2/Launcher/" + id); Directory.CreateDirectory(path); return path; }
    /// <summary>
    /// An IOException while writing the default is ignored if the file exists afterwards, since
    /// another process may have written it at the same moment.
    /// </summary>
    public static Config Configuration(string home) { string path = Disk.Safe(home, "launcher.json"); if (!File.Exists(path)) using (Stream input = typeof(Layout).Assembly.GetManifestResourceStream("Ixrirel.DefaultConfig")) using (MemoryStream output = new MemoryStream()) { input.CopyTo(output); try { Disk.Atomic(path, output.ToArray()); } catch (IOException) { if (!File.Exists(path)) throw; } } return Config.Read(home); }
    public static string UiGameFolder(string[] args) {
        // An explicit --game must be an absolute path to an existing folder.
        if (args.Length == 2 && args[0] == "--game" && Path.IsPathRooted(args[1]) && Directory.Exists(args[1])) return Path.GetFullPath(args[1]);
        DirectoryInfo execution = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Without --game, the game folder is two levels above an app folder inside QuavaVel.
        if (execution.Name.Equals("app", StringComparison.OrdinalIgnoreCase) && execution.Parent != null && execution.Parent.Name.Equals("QuavaVel", StringComparison.OrdinalIgnoreCase) && execution.Parent.Parent != null) return execution.Parent.Parent.FullName;
        throw new InvalidDataException("Pornește QuavaVel.exe din folderul clientului.");
    }
}
}
