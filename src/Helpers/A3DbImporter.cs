using System.IO;
using Microsoft.Data.Sqlite;
using ObbeLix.Client.Paradox;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// AFT3 的 SQLite 数据库 A3DB.db：各表行数统计，以及把旧 DBC 数据表（Paradox *.DB）
/// 按列名导入标准 A3DB 结构（结构取自 A3DB 模板，没有模板时取现有 A3DB.db）。
/// </summary>
internal static class A3DbImporter
{
    /// <summary>版本 A3DB.db 各表行数；没有库时为空，读不出的表记 0。</summary>
    public static Dictionary<string, int> Counts(string root)
    {
        // Keys ignore case, so callers can look a table up by name in any casing.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var db = DbcHelper.FindA3Db(root);
        if (db == null) return counts;
        try
        {
            using var conn = Open(db, SqliteOpenMode.ReadOnly);
            foreach (var table in Tables(conn))
            {
                try
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = $"SELECT COUNT(*) FROM {Quote(table)}";
                    counts[table] = Convert.ToInt32(cmd.ExecuteScalar());
                }
                catch { counts[table] = 0; }
            }
        }
        catch { }
        return counts;
    }

    /// <summary>
    /// 把旧 DBC 数据表导入为新的 A3DB.db：与 A3DB 表同名的 *.DB 按列名逐行写入，其余列取默认值。
    /// 原 A3DB.db 先备份（.ggmbak / .bak-时间戳）。返回导入的表数；0 = 没有可导入的表，原库不动。
    /// 没有 A3DB 结构可用时抛异常。
    /// </summary>
    public static int Import(string root, Action<string>? log)
    {
        var srcDir = FindParadoxDir(root);
        if (srcDir == null) { log?.Invoke("未找到旧 DBC 数据表（Monster.DB / StdItems.DB），跳过转换"); return 0; }
        var existing = DbcHelper.FindA3Db(root);
        // The template is preferred. Without one, the current A3DB.db supplies its own structure,
        // and with neither the import cannot run.
        var schema = DbcHelper.FindA3DbTemplate(root) ?? existing
            ?? throw new InvalidOperationException("未找到 A3DB 结构模板（A3DB_template.db），无法转换数据库");
        // The target is the existing A3DB.db, or a new A3DB.db placed next to the template.
        var target = existing ?? Path.Combine(Path.GetDirectoryName(schema)!, "A3DB.db");
        var tmp = target + ".tmp";
        // The whole schema file is copied, rows included, so tables with no matching *.DB keep
        // whatever rows the template or old database already had.
        File.Copy(schema, tmp, overwrite: true);
        int imported = 0;
        try
        {
            using (var conn = Open(tmp, SqliteOpenMode.ReadWrite))
            using (var tx = conn.BeginTransaction())
            {
                foreach (var table in Tables(conn))
                {
                    var file = Path.Combine(srcDir, table + ".DB");
                    // If the exact path is missing, the directory is scanned for a file whose name
                    // differs only in case; "" means none was found.
                    if (!File.Exists(file)) file = Directory.GetFiles(srcDir).FirstOrDefault(f => Path.GetFileName(f).Equals(table + ".DB", StringComparison.OrdinalIgnoreCase)) ?? "";
                    if (file == "") continue;
                    ParadoxTable px;
                    try { px = ParadoxTable.Read(file); }
                    catch (Exception ex) { log?.Invoke($"⚠ 跳过 {Path.GetFileName(file)}：{ex.Message}"); continue; }

                    // 按列名对应；旧表多出的列丢弃，A3DB 有而旧表没有的列取默认值（非空且无默认值的填 0 / ""）
                    var all = Columns(conn, table).Select(c => (c.Name, c.NotNull, c.Numeric, c.HasDefault, Src: px.FieldIndex(c.Name))).ToList();
                    // A FieldIndex below 0 means the old table has no such column. A table that
                    // shares no column is skipped and keeps its copied rows.
                    if (!all.Any(c => c.Src >= 0)) continue;
                    // Columns that are neither mapped nor NOT NULL without a default are left out
                    // of the INSERT, so SQLite fills them with their default or NULL.
                    var cols = all.Where(c => c.Src >= 0 || (c.NotNull && !c.HasDefault)).ToList();
                    // Matched tables are emptied first, so the old rows replace the copied ones
                    // rather than adding to them.
                    using (var del = conn.CreateCommand()) { del.CommandText = $"DELETE FROM {Quote(table)}"; del.ExecuteNonQuery(); }
                    using var ins = conn.CreateCommand();
                    ins.CommandText = $"INSERT INTO {Quote(table)} ({string.Join(",", cols.Select(c => Quote(c.Name)))}) " +
                                      $"VALUES ({string.Join(",", cols.Select((_, i) => "$p" + i))})";
                    // The parameters are created once and only their Value changes for each row.
                    var ps = cols.Select((_, i) => ins.Parameters.Add(new SqliteParameter("$p" + i, null))).ToList();
                    foreach (var row in px.Rows)
                    {
                        for (int i = 0; i < cols.Count; i++)
                            ps[i].Value = (cols[i].Src >= 0 ? row[cols[i].Src] : null) ?? (cols[i].NotNull ? (cols[i].Numeric ? 0 : "") : DBNull.Value);
                        ins.ExecuteNonQuery();
                    }
                    // A table counts as imported even when its *.DB has zero rows.
                    imported++;
                    log?.Invoke($"  {table}：导入 {px.Rows.Count} 行");
                }
                // An exception before this commit rolls back when the transaction is disposed, and
                // the finally block then deletes the temp file.
                tx.Commit();
            }
            // When nothing was imported, the temp file is deleted in the finally block and the
            // existing database is not touched.
            if (imported == 0) { log?.Invoke("旧 DBC 数据表与 A3DB 结构没有同名表，未转换"); return 0; }
            if (existing != null)
                log?.Invoke("原 A3DB.db 已备份为 " + Path.GetFileName(VersionStandardizer.Backup(existing)));
            File.Move(tmp, target, overwrite: true);
            log?.Invoke($"✅ 已生成标准 A3DB.db（{imported} 张表）：{target}");
            return imported;
        }
        finally
        {
            // After a successful move the temp file no longer exists; this only removes a leftover
            // from an early return or a failure.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>旧 DBC 数据表所在目录：先看数据目录，再在版本内找 Monster.DB / StdItems.DB（Paradox 格式）。</summary>
    private static string? FindParadoxDir(string root)
    {
        var names = new[] { "Monster.DB", "StdItems.DB" };
        // The recursive search goes at most 4 levels below root, ignores case and skips folders it
        // cannot read.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true, MaxRecursionDepth = 4 };
        var candidates = new List<string>();
        var dataDir = DbcHelper.FindDataDir(root);
        if (dataDir != null) candidates.AddRange(names.Select(n => Path.Combine(dataDir, n)));
        // If enumeration fails, only the data-directory candidates are checked.
        try { candidates.AddRange(names.SelectMany(n => Directory.EnumerateFiles(root, n, opts))); } catch { }
        foreach (var f in candidates)
        {
            if (!File.Exists(f)) continue;
            // A file counts only if it parses as a Paradox table. The first one that parses
            // decides the directory, and data-directory files are tried first.
            try { ParadoxTable.Read(f); return Path.GetDirectoryName(f); }
            catch { }
        }
        return null;
    }

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // 不用连接池：用完即释放文件，之后才能备份/替换
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
        conn.Open();
        return conn;
    }

    private static List<string> Tables(SqliteConnection conn)
    {
        var list = new List<string>();
        using var cmd = conn.CreateCommand();
        // SQLite's internal sqlite_ tables are excluded. Names are sorted, so the import log lists
        // tables alphabetically.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) list.Add(rd.GetString(0));
        return list;
    }

    private static List<(string Name, bool NotNull, bool Numeric, bool HasDefault)> Columns(SqliteConnection conn, string table)
    {
        var list = new List<(string, bool, bool, bool)>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({Quote(table)})";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // A column declared without a type has a NULL type, which becomes "" and therefore
            // counts as non-numeric.
            var type = rd.IsDBNull(2) ? "" : rd.GetString(2).ToUpperInvariant();
            // Numeric is a substring test on the declared type: "INTEGER", "REAL" or "DOUBLE" give
            // true, and "VARCHAR(20)" gives false.
            list.Add((rd.GetString(1), rd.GetInt32(3) != 0, type.Contains("INT") || type.Contains("REAL") || type.Contains("NUM") || type.Contains("FLOA") || type.Contains("DOUB"), !rd.IsDBNull(4)));
        }
        return list;
    }

    /// <summary>
    /// Embedded double quotes are doubled, so the name a"b becomes "a""b".
    /// </summary>
    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
}
