/*
 * Runs one background pass that waits, downloads a signed envelope and passes it through Verify. A
 * verified payload goes to UpdateNotice.Save first, so update information is recorded even when
 * the video step later stops early. The expiry then chooses between ClearCache and fetching the
 * video named by its hash. That video is downloaded to a temporary file, hash-checked, moved into
 * place, and then every other cached video is deleted. The signed payload bytes are written last,
 * and any exception ends the pass silently.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LayerChangeUi;

/// <summary>
/// Fire-and-forget background ad refresh. Every failure path is swallowed:
/// tool startup and normal operation are never impacted. Best-effort only.
/// </summary>
public static class AdFetch
{
    internal const string ProductId = "layerchange";
    private const string DefaultBaseUrl = "https://ads-service.example";

    public static void Start() => _ = Task.Run(RunAsync); // avoid a return task the caller never sees

    private static async Task RunAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5)); // let UI + WebView2 come up first

            // Env var override is for development; payloads must still carry a valid signature.
            var baseOverride = Environment.GetEnvironmentVariable("LAYERCHANGE_ADS_BASE");
            var baseUrl = string.IsNullOrWhiteSpace(baseOverride) ? DefaultBaseUrl : baseOverride.TrimEnd('/');

            // The client timeout is switched off so each request is bounded only by its own token:
            // five seconds for the envelope, and sixty for the whole video download and copy.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            byte[] envelopeBytes;
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                envelopeBytes = await http.GetByteArrayAsync(
                    $"{baseUrl}/ads.json?p={ProductId}&v={Uri.EscapeDataString(AppInfo.Version)}", cts.Token);

            // The pattern rejects a null result and unpacks both non-null parts at once; Verify
            // returns null on any parse, decode or signature failure.
            if (Verify(envelopeBytes) is not ({ } payload, { } payloadBytes)) return;

            UpdateNotice.Save(payload);

            if (!DateOnly.TryParseExact(payload.Expires, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var expires)) return;
            // The check is inclusive: an ad is still used on its expiry day and cleared from the
            // next day on.
            if (DateOnly.FromDateTime(DateTime.Today) > expires) { ClearCache(); return; } // ads on disk now expired -> delete too

            var sha = (payload.Sha256 ?? "").ToLowerInvariant();
            // Lowercasing here matches the lowercased hex computed after download, so an uppercase
            // hash in the payload still compares equal.
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)) return; // sha is signed (trusted); must be 64-char hex -> no path traversal via this name

            Directory.CreateDirectory(Ads.Folder);
            var target = Path.Combine(Ads.Folder, sha + ".mp4");
            // An existing file with this hash name is reused without downloading, so a repeat run
            // with the same payload goes straight to cleanup.
            if (!File.Exists(target))
            {
                var url = payload.VideoUrl ?? ""; // never null-deref string ops
                // Plain http passes only when the base override is set; any other scheme,
                // including an empty URL, ends the pass before anything is downloaded.
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    && !(!string.IsNullOrWhiteSpace(baseOverride) && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
                    return; // https only (http allowed with env override, for development)
                // The fixed name means File.Create overwrites a leftover from an interrupted run,
                // and since it is not .mp4, the cleanup loop below ignores it.
                var tmp = Path.Combine(Ads.Folder, "download.tmp");
                try
                {
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                    using (var src = await http.GetStreamAsync(url, cts.Token))
                    using (var dst = File.Create(tmp))
                        await src.CopyToAsync(dst, cts.Token);
                    using (var fs = File.OpenRead(tmp))
                    {
                        var got = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();
                        if (got != sha) { File.Delete(tmp); return; } // mismatch: keep whatever was cached before
                    }
                    // The file gets its hash name only after the check passes, so a file under
                    // that name held matching content when it was moved.
                    File.Move(tmp, target, overwrite: true);
                }
                catch
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); return; }
                    catch { return; }
                }
            }

            // ToList takes the listing before any deletion, and only the current hash's video
            // survives, leaving a single cached video.
            foreach (var old in Directory.EnumerateFiles(Ads.Folder, "*.mp4").ToList())
            {
                if (!string.Equals(old, target, StringComparison.OrdinalIgnoreCase))
                { try { File.Delete(old); } catch { } }
            }

            // Write current.json LAST: only after video + sha are both verified is
            // the cached set coherent. A kill mid-download leaves the previous (matching)
            // video + current.json pair on disk.
            File.WriteAllBytes(Ads.CurrentJsonPath, payloadBytes);
        }
        catch
        {
        }
    }

    /// <summary>Parse + verify ECDSA-P256(SHA-256) signature over the exact payload bytes. Null = reject (fail closed).</summary>
    private static (AdPayload? Payload, byte[]? PayloadBytes)? Verify(byte[] envelopeBytes)
    {
        try
        {
            var env = JsonSerializer.Deserialize(envelopeBytes, AdJson.Default.AdEnvelope);
            if (env?.Payload is null || env.Sig is null) return null;
            // The signature is checked over the decoded bytes before they are parsed, and the same
            // bytes are later written to disk unchanged.
            var payloadBytes = Convert.FromBase64String(env.Payload);
            var sig = Convert.FromBase64String(env.Sig);
            var ok = false;
            // Keys are tried in order and the first that verifies accepts the payload; a key that
            // fails to import throws, and the catch turns that into rejection.
            foreach (var pem in PublicKeysPem)
            {
                using var key = ECDsa.Create();
                key.ImportFromPem(pem);
                if (key.VerifyData(payloadBytes, sig, HashAlgorithmName.SHA256)) { ok = true; break; }
            }
            if (!ok) return null;
            var payload = JsonSerializer.Deserialize(payloadBytes, AdJson.Default.AdPayload);
            return payload != null ? (payload, payloadBytes) : null;
        }
        catch { return null; }
    }

    /// <summary>Delete any cached ad video (plus current.json) so an expired ad is not replayed.</summary>
    private static void ClearCache()
    {
        try
        {
            if (!Directory.Exists(Ads.Folder)) return;
            foreach (var f in Directory.EnumerateFiles(Ads.Folder, "*.mp4").ToList())
                try { File.Delete(f); } catch { }
            // Removing current.json as well leaves no record of a cached ad, even if some video
            // could not be deleted.
            if (File.Exists(Ads.CurrentJsonPath)) File.Delete(Ads.CurrentJsonPath);
        }
        catch { }
    }

    /// <summary>ECDSA P-256 public keys the tool trusts; any one of them may sign the payload.</summary>
    private static readonly string[] PublicKeysPem =
    {
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECR1pCFBqErzrX+dsS1XA2FZsL00Ls4GzNSw1bpjsZbIv/Soyt/MRsd9KqfPFTLepvkTkaggrLkWWlgCq2fBsQw==\n-----END PUBLIC KEY-----",
    };
}
