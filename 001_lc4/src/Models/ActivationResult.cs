namespace lc4.Models
{
    /// <summary>
    /// Result of activate_license (Error is sent as its name).
    /// </summary>
    public sealed record ActivationResult(
        bool Ok,
        ActivationError Error,
        string Message,
        string? Tier = null,
        string? Result = null
    );
}
