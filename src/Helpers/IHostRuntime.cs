namespace ObbeLix.Client.Helpers
{
    /// <summary>联机托管的运行态，供组件面板在停服前先关闭联机（由 MainViewModel 实现）。</summary>
    public interface IHostRuntime
    {
        bool IsHosting { get; }
        Task StopHostAsync();
    }
}
