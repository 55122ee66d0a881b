namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>一次请求的结局；只有 Success 算成功（见 AftResult.Ok）。</summary>
public enum AftOutcome
{
    /// <summary>收到认可的成功应答。</summary>
    Success,
    /// <summary>收到认可的失败应答。</summary>
    Fail,
    /// <summary>服务器提示（2810），等待到此为止。</summary>
    Info,
    /// <summary>超时未收到应答。</summary>
    Timeout,
    /// <summary>连接已断开。</summary>
    Closed,
}
