using System.Collections.Generic;

namespace ObbeLix.Client.Views;

/// <summary>左侧三 Tab（草稿 / 已发布 / 收益）的条目计数缓存。</summary>
internal struct DraftInfoCache
{
    public Dictionary<string, int> counts;
}
