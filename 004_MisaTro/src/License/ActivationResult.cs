namespace MisaTro.License
{
    /// <summary>
    /// ライセンス認証の結果。Ok と Error は lc4 が読む。
    /// </summary>
    public sealed record ActivationResult(
            bool Ok,
            ActivationError Error,
            string Message,
            string? Tier = null,
            string? Result = null
    );
}
