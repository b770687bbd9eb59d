using System.Text.Json;
using System.Text.Json.Serialization;

namespace dorvovik.TelteVan.Rpc.Commands;

/// <summary>
/// The action value picks the subclass; an unknown or absent action deserializes as a plain
/// RpcCommand instead of throwing.
/// </summary>
[JsonDerivedType(typeof(QueryDataCommand), "query")]
[JsonDerivedType(typeof(UploadContentCommand), "upload")]
[JsonDerivedType(typeof(LiveStreamCommand), "live")]
[JsonPolymorphic(TypeDiscriminatorPropertyName = "action",
                 UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FallBackToBaseType,
                 IgnoreUnrecognizedTypeDiscriminators = true)]
public class RpcCommand
{
    /// <summary>
    /// Missing request_time stays an empty string, never null.
    /// </summary>
    [JsonPropertyName("request_time")]
    public string request_time { get; set; } = string.Empty;

    // 拿到所有没有被上面具体属性捕获的 JSON 键值对
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtraData { get; set; }

    // 辅助方法：直接在基类里方便获取原始 action 字符串
    [JsonIgnore]
    public string? RawAction => ExtraData != null && ExtraData.TryGetValue("action", out var el) 
                                ? el.GetString() : null;
}
