using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Fenreria.Core;

/// <summary>Versão publicada no manifesto de atualização.</summary>
/// <param name="Version">Versão semântica.</param>
/// <param name="Url">Link do instalador.</param>
/// <param name="Sha256">Hash do instalador.</param>
/// <param name="Notes">Notas da versão.</param>
/// <param name="Signature">Assinatura ECDSA dos campos Version|Sha256.</param>
public sealed record UpdateInfo(string Version, string Url, string Sha256, string Notes = "", string Signature = "");

/// <summary>Verificação e instalação de versões.</summary>
public static class Updater {
    /// <summary>
    /// Returns null for malformed JSON or a missing or unparseable "version". Other fields that are
    /// missing or not strings become "", so callers must check them.
    /// </summary>
    public static UpdateInfo? Parse(string json) {
        try {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement r = doc.RootElement;
            string Get(string n) => r.TryGetProperty(n, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
            string v = Get("version");
            // Version.TryParse needs 2 to 4 numeric parts, so a value like "1.2.3-beta" rejects
            // the whole manifest.
            return Version.TryParse(v, out _) ? new UpdateInfo(v, Get("url"), Get("sha256"), Get("notas"), Get("assinatura")) : null;
        } catch { return null; }
    }

    /// <summary>
    /// False when either side fails to parse. Undefined parts rank lowest, so "1.2.0" counts as
    /// newer than "1.2".
    /// </summary>
    public static bool IsNewer(string current, string candidate) =>
        Version.TryParse(current, out var cur) && Version.TryParse(candidate, out var cand) && cand > cur;

    /// <summary>Texto que o publicador assina: versão e hash, na ordem fixa.</summary>
    public static string SignedText(string version, string sha256) => version.Trim() + "|" + sha256.Trim().ToUpperInvariant();

    /// <summary>Confere a assinatura ECDSA do manifesto com a chave pública do app. Sem chave pública, nada passa.</summary>
    public static bool SignatureValid(UpdateInfo info, string publicKeyBase64) =>
        // A hash that is not 64 hex characters never verifies. The signed text is trimmed and its
        // hash uppercased, e.g. "2.1.0|AB12…".
        info.Sha256.Length == 64 && Verify(SignedText(info.Version, info.Sha256), info.Signature, publicKeyBase64);

    /// <summary>Confere a assinatura ECDSA (SHA-256) de um texto com a chave pública (SubjectPublicKeyInfo em Base64).</summary>
    public static bool Verify(string text, string signatureBase64, string publicKeyBase64) {
        // Fails closed: no signature or no key never verifies.
        if (signatureBase64.Length == 0 || publicKeyBase64.Length == 0) return false;
        try {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            // VerifyData expects the raw r||s signature format here, not DER.
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
        } catch { return false; }
    }

    /// <summary>Baixa o instalador e confere o hash antes de entregar o caminho.</summary>
    public static async Task<string?> DownloadAsync(UpdateInfo info, string dir, IProgress<double>? progress = null, CancellationToken cancel = default) {
        // Only HTTPS URLs and a full 64-character SHA-256 are accepted before anything touches
        // disk.
        if (!info.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || info.Sha256.Length != 64) return null;
        string final = Path.Combine(dir, "OverFPS-Setup-" + info.Version + ".exe");
        // Bytes land in a side file, so an unverified or partial installer never sits under the
        // final name.
        string part = final + ".baixando";
        try {
            Directory.CreateDirectory(dir);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            using var res = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, cancel);
            if (!res.IsSuccessStatusCode) return null;
            // Without Content-Length, total stays 0 and no progress is reported.
            long total = res.Content.Headers.ContentLength ?? 0;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The using blocks close the file before hashing ends and the move runs; File.Move
            // fails on an open handle.
            await using (var src = await res.Content.ReadAsStreamAsync(cancel))
            await using (var dst = File.Create(part)) {
                var buffer = new byte[65536];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, cancel)) > 0) {
                    await dst.WriteAsync(buffer.AsMemory(0, n), cancel);
                    // Hashes the same bytes that were written, so the file is never read back.
                    sha.AppendData(buffer, 0, n);
                    done += n;
                    if (total > 0) progress?.Report(100.0 * done / total);
                }
            }
            string got = Convert.ToHexString(sha.GetHashAndReset());
            // ToHexString emits uppercase, so the manifest hash may be in either case.
            if (!got.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase)) {
                File.Delete(part);
                return null;
            }
            // Replaces an earlier download of the same version.
            File.Move(part, final, overwrite: true);
            return final;
        } catch {
            // Cancellation also ends here. It returns null instead of throwing and removes the
            // partial file.
            try { File.Delete(part); } catch { }
            return null;
        }
    }

    /// <summary>Baixa o manifesto e indica se há versão nova. Qualquer falha vira null.</summary>
    public static async Task<UpdateInfo?> CheckAsync(string url, string currentVersion) {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        try {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            string json = await http.GetStringAsync(url);
            var info = Parse(json);
            // Null means both "failed" and "nothing newer"; callers cannot tell them apart.
            return info is not null && IsNewer(currentVersion, info.Version) ? info : null;
        } catch { return null; }
    }
}
