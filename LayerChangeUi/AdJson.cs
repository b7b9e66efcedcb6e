/*
 * The System.Text.Json source-generated context for the ad envelope and payload.
 */
using System.Text.Json.Serialization;

namespace LayerChangeUi;

[JsonSerializable(typeof(AdEnvelope))]
[JsonSerializable(typeof(AdPayload))]
[JsonSerializable(typeof(LatestEntry))]
internal partial class AdJson : JsonSerializerContext
{
}
