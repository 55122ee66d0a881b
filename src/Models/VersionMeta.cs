namespace ObbeLix.Client.Models;

// 版本包元数据：.ggmz 内的 dorrolix.meta.json，部署目录里也放一份（读写见 VersionMetaStore）
public class VersionMeta
{
    public string PackId { get; set; } = "";
    public string SubId { get; set; } = "";
    public string PageId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Engine { get; set; } = "";
    public string Style { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Tags { get; set; } = new();
    public List<VersionCommand> Commands { get; set; } = new();
    public string Launcher { get; set; } = "";
    public string Patch { get; set; } = "";
    public string Publisher { get; set; } = "";
    // "yyyy-MM-dd HH:mm:ss"
    public string PackedAt { get; set; } = "";
    public long SizeMb { get; set; }
    public bool Verified { get; set; }
    public bool RegisterVerified { get; set; }
    public string VerifiedAt { get; set; } = "";
}

// GM 命令：显示名 + 命令文本
public class VersionCommand
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
}
