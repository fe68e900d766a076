/*
 * Keeps each user's download queue in its own SQLite file and keeps one settings database for all
 * users, both in the roaming application-data folder. The static constructor creates the settings
 * table and the default user's queue before any member runs. SwitchUser then points every queue
 * query at another file and builds its schema. Each method opens and disposes its own connection,
 * so no connection is shared between calls. Rows move through status strings such as waiting,
 * downloading, done and failed, and the filtered queries page or delete done rows with * and ?
 * wildcards.
 */
using Microsoft.Data.Sqlite;

namespace ClientApp;

/// <summary>本地 SQLite 缓存下载队列（每用户独立文件）</summary>
internal static class ClientDb
{
    /// <summary>
    /// This field picks the queue file. Until SwitchUser is called, queries go to the file built
    /// from this default.
    /// </summary>
    static string _username = "default";

    /// <summary>
    /// Replaces every character that is not a letter, digit, underscore or hyphen with an
    /// underscore, so "a.b c" becomes "a_b_c". Names that differ only in such characters map to the
    /// same file.
    /// </summary>
    static string SanitizeName(string name) =>
        new string(name.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray());

    /// <summary>
    /// Recomputed on each access, so it follows _username as soon as SwitchUser sets it.
    /// </summary>
    public static string DbPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "网络小红帽客户端",
            "client_" + SanitizeName(_username) + ".db");

    private static string ConnStr  => $"Data Source={DbPath}";
    /// <summary>
    /// Does not depend on _username, so all users read and write the same settings.
    /// </summary>
    static string SettingsDbPath   =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "网络小红帽客户端", "settings.db");
    private static string SettingsConnStr => $"Data Source={SettingsDbPath}";

    /// <summary>
    /// _username must be set before Initialize runs, because Initialize builds the tables in the
    /// file that DbPath now names.
    /// </summary>
    public static void SwitchUser(string username)
    {
        _username = username;
        Initialize();
    }

    /// <summary>
    /// Sets up the settings first and then the default user's queue, so both exist before any query
    /// runs.
    /// </summary>
    static ClientDb()
    {
        InitSettings();
        Initialize();
    }

    public static void InitSettings()
    {
        // SQLite creates the database file when it opens it, but it does not create a missing
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsDbPath)!);
        using var conn = new SqliteConnection(SettingsConnStr);
        conn.Open();
        var cmd = conn.CreateCommand();
        // INSERT OR IGNORE adds a default only when its key is absent, so running this again keeps
        // values that were already saved.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS settings (
                key   TEXT PRIMARY KEY,
                value TEXT NOT NULL DEFAULT ''
            );
            INSERT OR IGNORE INTO settings(key,value) VALUES('save_path','');
            INSERT OR IGNORE INTO settings(key,value) VALUES('server_url','http://server.example');
            INSERT OR IGNORE INTO settings(key,value) VALUES('saved_username','');
            INSERT OR IGNORE INTO settings(key,value) VALUES('saved_password','');
        """;
        cmd.ExecuteNonQuery();
    }

    public static void Initialize()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        using var conn = new SqliteConnection(ConnStr);
        conn.Open();
        var cmd = conn.CreateCommand();
        // IF NOT EXISTS leaves an existing table and its rows untouched.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS download_queue (
                id               INTEGER PRIMARY KEY AUTOINCREMENT,
                title            TEXT NOT NULL DEFAULT '',
                description      TEXT NOT NULL DEFAULT '',
                url              TEXT NOT NULL,
                status           TEXT NOT NULL DEFAULT 'waiting',
                local_path       TEXT NOT NULL DEFAULT '',
                is_direct        INTEGER NOT NULL DEFAULT 0,
                video_create_time TEXT NOT NULL DEFAULT '',
                added_at         TEXT NOT NULL DEFAULT '',
                created_at       TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            );
        """;
        cmd.ExecuteNonQuery();
        // These calls add columns to a queue table that lacks them. When a column already exists,
        // SQLite rejects the ALTER and TryAlter discards the error. submitted_by is not in the
        // CREATE statement above, so this line is its only source.
        TryAlter("ALTER TABLE download_queue ADD COLUMN is_direct INTEGER NOT NULL DEFAULT 0");
        TryAlter("ALTER TABLE download_queue ADD COLUMN video_create_time TEXT NOT NULL DEFAULT ''");
        TryAlter("ALTER TABLE download_queue ADD COLUMN added_at TEXT NOT NULL DEFAULT ''");
        TryAlter("ALTER TABLE download_queue ADD COLUMN submitted_by TEXT NOT NULL DEFAULT ''");
    }

    private static void TryAlter(string sql)
    {
        // Every exception is swallowed, including duplicate-column errors and any other failure.
        try { using var conn = new SqliteConnection(ConnStr); conn.Open(); var c = conn.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); } catch { }
    }

    // ── settings ─────────────────────────────────────────────────

    public static string GetSetting(string key)
    {
        // Returns "" when the key has no row, because ExecuteScalar then yields null.
        using var conn = new SqliteConnection(SettingsConnStr);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key=@k";
        cmd.Parameters.AddWithValue("@k", key);
        return cmd.ExecuteScalar()?.ToString() ?? "";
    }

    public static void SetSetting(string key, string value)
    {
        using var conn = new SqliteConnection(SettingsConnStr);
        conn.Open();
        var cmd = conn.CreateCommand();
        // key is the primary key, so an existing value is replaced and a new key is inserted.
        cmd.CommandText = "INSERT OR REPLACE INTO settings(key,value) VALUES(@k,@v)";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
    }

    public static bool IsFirstRun()
    {
        // save_path is seeded as '', so this returns true until SetSetting stores a non-blank
        // path.
        var savePath = GetSetting("save_path");
        return string.IsNullOrWhiteSpace(savePath);
    }

    // ── queue ────────────────────────────────────────────────────

    public static List<ClientDownloadItem> GetQueueItems(int afterId = 0)
    {
        // afterId lets a caller fetch only rows newer than the last id it saw. The default 0
        // returns every row, in ascending id order. ServerId is not read here and stays 0.
        var list = new List<ClientDownloadItem>();
        using var conn = new SqliteConnection(ConnStr);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id,title,description,url,status,local_path,is_direct,video_create_time
            FROM download_queue WHERE id > @id ORDER BY id
            """;
        cmd.Parameters.AddWithValue("@id", afterId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ClientDownloadItem {
                Id      = r.GetInt32(0),
                Title   = r.GetString(1),
                Description = r.GetString(2),
                Url     = r.GetString(3),
                Status  = r.GetString(4),
                LocalPath = r.GetString(5),
                IsDirect = r.GetInt32(6) != 0,
                VideoCreateTime = r.GetString(7)
            });
        return list;
    }

    /// <summary>返回插入的本地 Id</summary>
    public static int AddItem(string title, string desc, string url, bool isDirect, string addedAt = "")
    {
        // Each new row starts with status 'waiting'.
        using var conn = new SqliteConnection(ConnStr);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO download_queue(title,description,url,status,is_direct,added_at)
            VALUES(@t,@d,@u,'waiting',@dir,@at); SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("@t", title);
        cmd.Parameters.AddWithValue("@d", desc);
        cmd.Parameters.AddWithValue("@u", url);
        cmd.Parameters.AddWithValue("@dir", isDirect ? 1 : 0);
        cmd.Parameters.AddWithValue("@at", addedAt);
        // The rowid comes back as a 64-bit integer and is narrowed to int.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static bool UrlExists(string url)
    {
        using var conn = new SqliteConnection(ConnStr);
        conn.Open();
        var cmd = conn.CreateCommand();
        // Exact string match that counts rows of any status, failed ones included.
        cmd.CommandText = "SELECT COUNT(*) FROM download_queue WHERE url=@u";
        cmd.Parameters.AddWithValue("@u", url);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    // ── 缓存管理查询（支持 * ? 通配符）─────────────────────────

    public static (List<ClientDownloadItem> Items, int Total) GetDoneItemsFiltered(
        string titlePattern, string timePattern, int page, int pageSize)
    {
        // Backslash is escaped first so that the escapes added after it are not doubled. Then %
        // and _ become literal, * becomes % and ? becomes _. For example, "a_b*" becomes "a\_b%",
        // which matches titles starting with "a_b".
        static string ToLike(string pat) =>
            pat.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("*", "%").Replace("?", "_");

        var tCond = string.IsNullOrEmpty(titlePattern) ? "" : "AND title LIKE @pt ESCAPE '\\'";
        // The time filter uses added_at and falls back to created_at when added_at is empty.
        var dCond = string.IsNullOrEmpty(timePattern)  ? "" : "AND COALESCE(NULLIF(added_at,''), created_at) LIKE @pd ESCAPE '\\'";
        // An empty pattern drops its clause. Only fixed SQL text is spliced in here, while the
        // pattern values are bound as parameters.
        var where = $"WHERE status='done' {tCond} {dCond}";

        using var conn = new SqliteConnection(ConnStr);
        conn.Open();

        var cnt = conn.CreateCommand();
        cnt.CommandText = "SELECT COUNT(*) FROM download_queue " + where;
        if (!string.IsNullOrEmpty(titlePattern)) cnt.Parameters.AddWithValue("@pt", ToLike(titlePattern));
        if (!string.IsNullOrEmpty(timePattern))  cnt.Parameters.AddWithValue("@pd", ToLike(timePattern));
        // The count covers every matching row, not only the requested page.
        int total = Convert.ToInt32(cnt.ExecuteScalar());

        // page is 1-based: page 3 with pageSize 20 gives offset 40.
        int offset = (page - 1) * pageSize;
        var cmd = conn.CreateCommand();
        // Sorts newest first by the same effective time the filter uses, and the id breaks ties.
        cmd.CommandText = $"""
            SELECT id,title,description,url,status,local_path,is_direct,video_create_time,
                   COALESCE(NULLIF(added_at,''), created_at) AS at
            FROM download_queue {where}
            ORDER BY COALESCE(NULLIF(added_at,''), created_at) DESC, id DESC
            LIMIT @lim OFFSET @off
        """;
        cmd.Parameters.AddWithValue("@lim", pageSize);
        cmd.Parameters.AddWithValue("@off", offset);
        // Each command has its own parameter collection, so the patterns are bound again.
        if (!string.IsNullOrEmpty(titlePattern)) cmd.Parameters.AddWithValue("@pt", ToLike(titlePattern));
        if (!string.IsNullOrEmpty(timePattern))  cmd.Parameters.AddWithValue("@pd", ToLike(timePattern));

        var list = new List<ClientDownloadItem>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ClientDownloadItem {
                Id      = r.GetInt32(0),
                Title   = r.GetString(1),
                Description = r.GetString(2),
                Url     = r.GetString(3),
                Status  = r.GetString(4),
                LocalPath = r.GetString(5),
                IsDirect = r.GetInt32(6) != 0,
                VideoCreateTime = r.GetString(7),
            });
        return (list, total);
    }

    /// <summary>删除匹配记录，返回被删除记录的 local_path 列表</summary>
    public static List<string> DeleteDoneItemsFiltered(string titlePattern, string timePattern)
    {
        static string ToLike(string pat) =>
            pat.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("*", "%").Replace("?", "_");

        var tCond = string.IsNullOrEmpty(titlePattern) ? "" : "AND title LIKE @pt ESCAPE '\\'";
        var dCond = string.IsNullOrEmpty(timePattern)  ? "" : "AND COALESCE(NULLIF(added_at,''), created_at) LIKE @pd ESCAPE '\\'";
        var where = $"WHERE status='done' {tCond} {dCond}";

        using var conn = new SqliteConnection(ConnStr);
        conn.Open();

        var sel = conn.CreateCommand();
        sel.CommandText = $"SELECT local_path FROM download_queue " + where;
        if (!string.IsNullOrEmpty(titlePattern)) sel.Parameters.AddWithValue("@pt", ToLike(titlePattern));
        if (!string.IsNullOrEmpty(timePattern))  sel.Parameters.AddWithValue("@pd", ToLike(timePattern));
        var paths = new List<string>();
        // The reader is disposed before the DELETE runs on the same connection.
        using (var r = sel.ExecuteReader())
            while (r.Read()) paths.Add(r.GetString(0));

        // Uses the same WHERE clause and patterns as the SELECT, so it removes the rows whose
        // paths were just collected.
        var del = conn.CreateCommand();
        del.CommandText = $"DELETE FROM download_queue " + where;
        if (!string.IsNullOrEmpty(titlePattern)) del.Parameters.AddWithValue("@pt", ToLike(titlePattern));
        if (!string.IsNullOrEmpty(timePattern))  del.Parameters.AddWithValue("@pd", ToLike(timePattern));
        del.ExecuteNonQuery();

        return paths;
    }

    public static bool ExistsByAuthorAndTime(string submittedBy, string author, string vct)
    {
        // An empty creation time never counts as a duplicate, and no query runs.
        if (string.IsNullOrEmpty(vct)) return false;
        using var conn = new SqliteConnection(ConnStr);
        conn.Open();
        var cmd = conn.CreateCommand();
        // The author argument is compared with the title column. Rows with status 'failed' are
        // ignored, so an item that failed earlier can be queued again.
        cmd.CommandText = "SELECT COUNT(*) FROM download_queue WHERE submitted_by=@s AND title=@a AND video_create_time=@v AND status!='failed'";
        cmd.Parameters.AddWithValue("@s", submittedBy);
        cmd.Parameters.AddWithValue("@a", author);
        cmd.Parameters.AddWithValue("@v", vct);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    public static void UpdateStatus(int id, string status) =>
        Exec("UPDATE download_queue SET status=@s WHERE id=@id",
             ("@s", status), ("@id", id));

    /// <summary>
    /// The failure reason overwrites the row's description.
    /// </summary>
    public static void UpdateFailed(int id, string reason) =>
        Exec("UPDATE download_queue SET status='failed',description=@r WHERE id=@id",
             ("@r", reason), ("@id", id));

    public static void DeleteItem(int id) =>
        Exec("DELETE FROM download_queue WHERE id=@id", ("@id", id));

    /// <summary>
    /// Moves every row in 'downloading' back to 'waiting' so it becomes eligible to be picked up
    /// again.
    /// </summary>
    public static void ResetDownloadingToWaiting()
    {
        using var conn = new SqliteConnection(ConnStr);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE download_queue SET status='waiting' WHERE status='downloading'";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets the metadata, the file path and status 'done' in a single statement. IsAvailable later
    /// checks the path stored here.
    /// </summary>
    public static void UpdateDone(int id, string title, string desc, string localPath, string vct)
    {
        using var conn = new SqliteConnection(ConnStr);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE download_queue SET title=@t,description=@d,status='done',
            local_path=@p,video_create_time=@v WHERE id=@id
            """;
        cmd.Parameters.AddWithValue("@t", title);
        cmd.Parameters.AddWithValue("@d", desc);
        cmd.Parameters.AddWithValue("@p", localPath);
        cmd.Parameters.AddWithValue("@v", vct);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public static void UpdateTitleDesc(int id, string title, string desc) =>
        Exec("UPDATE download_queue SET title=@t,description=@d WHERE id=@id",
             ("@t", title), ("@d", desc), ("@id", id));

    public static void UpdateUrl(int id, string url) =>
        Exec("UPDATE download_queue SET url=@u WHERE id=@id", ("@u", url), ("@id", id));

    /// <summary>
    /// Opens one connection per call. Each tuple becomes a parameter through AddWithValue, so the
    /// CLR type of its value decides how it is bound.
    /// </summary>
    private static void Exec(string sql, params (string, object)[] args)
    {
        using var conn = new SqliteConnection(ConnStr);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (p, v) in args) cmd.Parameters.AddWithValue(p, v);
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// Holds one queue row in memory. The ClientDb queries fill every property except ServerId.
/// </summary>
internal class ClientDownloadItem
{
    public int    Id           { get; set; }
    public int    ServerId     { get; set; }  // 服务器端的 id
    public string Title        { get; set; } = "";
    public string Description  { get; set; } = "";
    public string Url          { get; set; } = "";
    public string Status       { get; set; } = "waiting";
    public string LocalPath    { get; set; } = "";
    public string VideoCreateTime { get; set; } = "";
    public bool   IsDirect     { get; set; }
    /// <summary>
    /// Checks the disk on every read, so a done row whose file has since been removed reports
    /// false.
    /// </summary>
    public bool   IsAvailable  => Status == "done" && File.Exists(LocalPath);
}
