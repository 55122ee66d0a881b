/*
 * Carries a request's outcome, reply Ident, Recog, decoded body and readable description.
 */
namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>一次请求的结果。</summary>
public sealed record AftResult(AftOutcome Outcome, ushort Ident, int Recog, string? Text, string Detail)
{
    public bool Ok => Outcome == AftOutcome.Success;

    public override string ToString() => Detail;
}
