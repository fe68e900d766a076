/*
 * Talks to a JSON HTTP server on behalf of one signed-in user. The static Login posts credentials
 * and pulls the session id out of Set-Cookie; an instance built with that id sends it as a
 * hand-made sid cookie through Req, and GetJson/PostJson parse every response body into a
 * JsonElement. FetchMyTasks reads grouped task rows, then fetches extra pages for groups flagged
 * has_more, and the caller can report server ids back through AckTasks. Login, ChangePassword,
 * Upgrade and the first sync request let network and parse errors escape, while AckTasks,
 * GetProfile, GetDlInfo and the paging loop swallow them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

internal class ApiClient
{
    /// <summary>
    /// One client per instance, reused for every call; cookies are not stored by it but added per
    /// request from SessionCookie.
    /// </summary>
    private readonly HttpClient _http;
    public string ServerBase { get; set; }
    public string SessionCookie { get; set; }

    public ApiClient(string serverBase, string sessionCookie)
    {
        // Trailing slashes are removed because every path starts with '/', so a base ending in '/'
        // would otherwise yield a double slash.
        ServerBase = serverBase.TrimEnd('/');
        SessionCookie = sessionCookie;
        // With UseCookies off the handler leaves the manual Cookie header alone, and changing
        // SessionCookie later takes effect on the next request.
        var handler = new HttpClientHandler { UseCookies = false };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    private HttpRequestMessage Req(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, ServerBase + path);
        req.Headers.Add("Cookie", $"sid={SessionCookie}");
        return req;
    }

    public async Task<JsonElement> PostJson(string path, object body)
    {
        var req = Req(HttpMethod.Post, path);
        req.Content = new StringContent(
            JsonSerializer.Serialize(body),
            Encoding.UTF8, "application/json");
        // The status code is not checked, so an error reply is parsed like any other and a
        // non-JSON body makes Parse throw.
        using var resp = await _http.SendAsync(req);
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
    }

    public async Task<JsonElement> GetJson(string path)
    {
        var req = Req(HttpMethod.Get, path);
        using var resp = await _http.SendAsync(req);
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
    }

    // ---- Auth ----
    public static async Task<(bool ok, string err, string token, string username, bool isAdmin, bool isPremium, bool hasPending)> Login(string serverBase, string username, string password)
    {
        // A short-lived client with a 15 s timeout, since no session exists yet and no ApiClient
        // instance is needed.
        using var http = new HttpClient();
        http.Timeout = TimeSpan.FromSeconds(15);
        var body = JsonSerializer.Serialize(new { username, password });
        using var resp = await http.PostAsync(serverBase.TrimEnd('/') + "/api/login",
            new StringContent(body, Encoding.UTF8, "application/json"));
        var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
        // A missing or false "ok" fails with the server's "error" text or a default message; a
        // non-boolean "ok" makes GetBoolean throw.
        if (!json.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
        {
            var err = json.TryGetProperty("error", out var errEl) ? (errEl.GetString() ?? "登录失败") : "登录失败";
            return (false, err, "", "", false, false, false);
        }
        // 从 Set-Cookie 里拿 sid
        string token = "";
        // Takes the first Set-Cookie value starting with "sid=", keeps the part before ';' and
        // drops the 4-character prefix, so "sid=abc; Path=/" gives "abc"; if none matches, success
        // is returned with an empty token.
        if (resp.Headers.TryGetValues("Set-Cookie", out var cookies))
        {
            foreach (var c in cookies)
            {
                if (c.StartsWith("sid="))
                {
                    var pair = c.Split(';')[0];
                    token = pair.Substring(4);
                    break;
                }
            }
        }
        var u = json.TryGetProperty("username", out var uEl) ? (uEl.GetString() ?? "") : "";
        // Each flag is false when its property is absent.
        var adm = json.TryGetProperty("is_admin", out var a2) && a2.GetBoolean();
        var prem = json.TryGetProperty("is_premium", out var p2) && p2.GetBoolean();
        var hp = json.TryGetProperty("has_pending", out var h2) && h2.GetBoolean();
        return (true, "", token, u, adm, prem, hp);
    }

    // ---- GET /api/tasks/sync → List<ClientDownloadItem> ----
    public async Task<List<ClientDownloadItem>> FetchMyTasks()
    {
        var json = await GetJson("/api/tasks/sync");
        var tasks = new List<ClientDownloadItem>();
        // A failed or group-less reply gives an empty list, which looks the same to the caller as
        // having no tasks.
        if (!json.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            return tasks;
        if (!json.TryGetProperty("groups", out var groups)) return tasks;
        foreach (var g in groups.EnumerateArray())
        {
            if (g.TryGetProperty("rows", out var rows))
            {
                foreach (var r in rows.EnumerateArray())
                {
                    // A row without an id gets ServerId 0.
                    var id = r.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
                    var url = r.TryGetProperty("url", out var urlEl) ? (urlEl.GetString() ?? "") : "";
                    var title = r.TryGetProperty("title", out var titleEl) ? (titleEl.GetString() ?? "") : "";
                    var desc = r.TryGetProperty("description", out var descEl) ? (descEl.GetString() ?? "") : "";
                    var status = r.TryGetProperty("status", out var stEl) ? stEl.GetString() : null;
                    var createTime = r.TryGetProperty("video_create_time", out var ctEl) ? (ctEl.GetString() ?? "") : "";
                    var added = r.TryGetProperty("added_at", out var addEl) ? addEl.GetString() : null;
                    // 去掉标题最后 “(用户名)” 后缀展示友好
                    if (title.Length > 0 && title.EndsWith(")"))
                    {
                        int lp = title.LastIndexOf('(');
                        if (lp > 0) title = title.Substring(0, lp);
                    }
                    // Any URL not starting with the fixed share-link prefix, compared
                    // case-insensitively and including an empty one, counts as direct.
                    var isDirect = !url.StartsWith("https://weixin.qq.com/sph/", StringComparison.OrdinalIgnoreCase);
                    // Every item starts as "waiting"; the row's status and added_at values are
                    // read but not used.
                    tasks.Add(new ClientDownloadItem
                    {
                        ServerId = id,
                        Title = title,
                        Description = desc,
                        Url = url,
                        Status = "waiting",
                        IsDirect = isDirect,
                        VideoCreateTime = createTime,
                    });
                }
            }
        }
        // 翻页：对每个 has_more 的组拉取剩余任务
        if (json.TryGetProperty("groups", out var groups2))
        {
            foreach (var grp in groups2.EnumerateArray())
            {
                if (!(grp.TryGetProperty("has_more", out var hm) && hm.GetBoolean())) continue;
                var title = grp.TryGetProperty("group_title", out var gtEl) ? (gtEl.GetString() ?? "") : "";
                if (string.IsNullOrEmpty(title)) continue;
                // Errors are caught per group, so one failed page drops only that group's extra
                // rows and keeps everything collected so far.
                try
                {
                    var more = await GetJson("/api/tasks/more?title=" + Uri.EscapeDataString(title));
                    if (!more.TryGetProperty("ok", out var moreOk) || !moreOk.GetBoolean()) continue;
                    if (!more.TryGetProperty("rows", out var moreRows)) continue;
                    foreach (var row in moreRows.EnumerateArray())
                    {
                        var url2 = row.TryGetProperty("url", out var us) ? (us.GetString() ?? "") : "";
                        var t2 = row.TryGetProperty("title", out var ts) ? (ts.GetString() ?? "") : "";
                        var d2 = row.TryGetProperty("description", out var ds) ? (ds.GetString() ?? "") : "";
                        var c2 = row.TryGetProperty("video_create_time", out var cs) ? (cs.GetString() ?? "") : "";
                        if (t2.Length > 0 && t2.EndsWith(")"))
                        {
                            int lp2 = t2.LastIndexOf('(');
                            if (lp2 > 0) t2 = t2.Substring(0, lp2);
                        }
                        // Extra rows are skipped when their URL already appears in the list,
                        // checked by a linear scan; rows from the first pass are not compared with
                        // each other.
                        if (!tasks.Any(x => x.Url == url2))
                        {
                            var direct = !url2.StartsWith("https://weixin.qq.com/sph/", StringComparison.OrdinalIgnoreCase);
                            // The server id is kept so that these rows are acknowledged too.
                            var id2 = row.TryGetProperty("id", out var idEl2) ? idEl2.GetInt32() : 0;
                            tasks.Add(new ClientDownloadItem { ServerId = id2, Title = t2, Description = d2, Url = url2, Status = "waiting", IsDirect = direct, VideoCreateTime = c2 });
                        }
                    }
                }
                catch { }
            }
        }
        return tasks;
    }

    public async Task AckTasks(List<int> serverIds)
    {
        try
        {
            // The reply is ignored and any exception is swallowed, so the caller cannot tell
            // whether the ids were recorded.
            await PostJson("/api/tasks/ack", new { ids = serverIds });
        }
        catch { }
    }

    public async Task<(bool ok, string error)> ChangePassword(string oldPwd, string newPwd, string newPwd2)
    {
        var json = await PostJson("/api/change-password", new
        {
            old_password = oldPwd,
            new_password = newPwd,
            new_password2 = newPwd2,
        });
        // ok is false unless the reply holds a true "ok"; error is empty when the reply has no
        // message.
        var ok = json.TryGetProperty("ok", out var o) && o.GetBoolean();
        var err = json.TryGetProperty("error", out var e) ? (e.GetString() ?? "") : "";
        return (ok, err);
    }

    public async Task<JsonElement?> GetProfile()
    {
        try
        {
            // Null comes back only when the request or parse throws; an error reply from the
            // server is returned as a normal element.
            var json = await GetJson("/api/profile");
            return json;
        }
        catch { return null; }
    }

    public async Task<(bool ok, string error, string premiumUntil)> Upgrade(int months)
    {
        // Months are sent unchecked; premium_until is empty when absent.
        var json = await PostJson("/api/upgrade", new { months });
        var okEl = json.TryGetProperty("ok", out var o) && o.GetBoolean();
        var err = json.TryGetProperty("error", out var e) ? (e.GetString() ?? "") : "";
        var until = json.TryGetProperty("premium_until", out var u) ? (u.GetString() ?? "") : "";
        return (okEl, err, until);
    }

    // 问服务器当前最新版本号 & 发布包下载地址
    public async Task<(string status, string version, string url)> GetDlInfo()
    {
        try
        {
            var json = await GetJson("/api/dl/info");
            // The version is empty when "windows" or "version" is missing, while the download URL
            // falls back to the relative path "/dl/windows".
            var ver = json.TryGetProperty("windows", out var wEl) && wEl.TryGetProperty("version", out var vEl) ? (vEl.GetString() ?? "") : "";
            var dlUrl = json.TryGetProperty("windows", out var wEl2) && wEl2.TryGetProperty("download_url", out var dEl) ? (dEl.GetString() ?? "") : "/dl/windows";
            return ("ok", ver, dlUrl);
        }
        catch { return ("error", "", ""); }
    }
}

/// <summary>
/// A separate exception type with only a message constructor, so catch blocks can handle it apart
/// from other exceptions.
/// </summary>
internal class ClientDuplicateVideoException : Exception
{
    public ClientDuplicateVideoException(string msg) : base(msg) { }
}
