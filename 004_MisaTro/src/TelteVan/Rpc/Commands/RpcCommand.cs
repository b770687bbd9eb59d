/*
 * Defines the JSON shape of queued RPC commands: the "action" field selects the concrete type, so
 * "get_device_info" deserializes to GetDeviceInfoCommand and any other action to a plain
 * RpcCommand.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MisaTro.TelteVan.Rpc.Commands
{
    [JsonPolymorphic(
        TypeDiscriminatorPropertyName = "action",
        IgnoreUnrecognizedTypeDiscriminators = true,
        UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FallBackToBaseType
    )]
    [JsonDerivedType(typeof(GetDeviceInfoCommand), "get_device_info")]
    public class RpcCommand
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtraData { get; set; }
        /// <summary>
        /// Reads the "action" entry from the unmapped properties for logging when no handler
        /// matches, and is null when that entry is absent.
        /// </summary>
        [JsonIgnore]
        public string? RawAction =>
            ExtraData != null && ExtraData.TryGetValue("action", out var element)
                ? element.GetString()
                : null;

        [JsonPropertyName("request_time")]
        public string request_time { get; set; } = string.Empty; // 例:「2025-12-19T23:35:39.812Z」(UTC)
    }

    public class GetDeviceInfoCommand : RpcCommand
    {
        /// <summary>
        /// Tells the handler where to upload its result.
        /// </summary>
        public GetDeviceInfoParameters parameters { get; set; } = new();
        public class GetDeviceInfoParameters
        {
            public string result_bucket_name { get; set; } = string.Empty;
            public string result_key { get; set; } = string.Empty;
        }
    }

}
