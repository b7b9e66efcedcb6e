/*
 * Records mirroring the JSON shapes: AdEnvelope carries the signed bytes, and AdPayload with its
 * LatestEntry map is parsed only after the signature over those bytes checks out.
 */
using System.Text.Json.Serialization;

namespace LayerChangeUi;

public sealed record AdEnvelope(
    [property: JsonPropertyName("payload")] string Payload,   // base64 of the exact payload-JSON bytes that are signed
    [property: JsonPropertyName("sig")] string Sig);          // base64 of P1363 r||s(64 bytes), ECDSA P-256 + SHA-256, over those bytes

/// <summary>
/// Sha256, VideoUrl and Expires drive the cache decisions; the reading code handles them being null
/// despite the non-nullable types.
/// </summary>
public sealed record AdPayload(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("videoUrl")] string VideoUrl,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("clickUrl")] string ClickUrl,
    [property: JsonPropertyName("caption")] string Caption,
    [property: JsonPropertyName("expires")] string Expires,   // yyyy-MM-dd calendar day
    [property: JsonPropertyName("latest")] Dictionary<string, LatestEntry> Latest);

public sealed record LatestEntry(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url);
