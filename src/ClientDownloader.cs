/*
 * Streams files into a save folder, either from a direct address or from a share link whose JSON
 * reply gives the author, description, creation time and the real video address. The share path
 * sends the stored cookie, reports metadata and rejects duplicates first. It then saves into a
 * per-author folder under a free file name. Partial files are removed on failure or cancellation.
 */
using System.Net.Http;
using System.Text.Json;

/// <summary>下载直链与视频号分享链接（https://weixin.qq.com/sph/…，带设置页的 Cookie）</summary>
internal class ClientDownloader
{
    /// <summary>
    /// Automatic cookie handling is off, so the Cookie header added by hand is sent as given.
    /// </summary>
    readonly HttpClient _http = new(new HttpClientHandler { UseCookies = false });
    readonly string _cookie;

    public ClientDownloader(string cookie) => _cookie = cookie;

    /// <summary>去掉 Windows 文件名不允许的字符，并去掉两端的空格和点；可能返回 ""</summary>
    public static string SanitizeDir(string name) =>
        new string(name.Where(c => !char.IsControl(c) && "\\/:*?\"<>|".IndexOf(c) < 0).ToArray()).Trim(' ', '.');

    /// <summary>清理文件名（保留扩展名，主名最多 80 字），重名时加 " (2)"、" (3)"…</summary>
    public static string SafePath(string dir, string fileName)
    {
        // Only a dot after the first character splits off an extension, so ".mp4" stays a stem,
        // while "my:clip.mp4" gives stem "myclip" and extension ".mp4".
        int dot = fileName.LastIndexOf('.');
        string stem = SanitizeDir(dot > 0 ? fileName.Substring(0, dot) : fileName);
        string ext  = dot > 0 ? "." + SanitizeDir(fileName.Substring(dot + 1)) : "";
        if (stem.Length > 80) stem = stem.Substring(0, 80);
        string path = Path.Combine(dir, stem + ext);
        // Numbering starts at 2 and stops at the first free name, e.g. "clip (2).mp4" when
        // "clip.mp4" exists.
        for (int i = 2; File.Exists(path); i++) path = Path.Combine(dir, $"{stem} ({i}){ext}");
        return path;
    }

    /// <summary>流式下载到 path；失败或取消时删除未完成的文件，异常交给调用方</summary>
    public async Task DownloadFileAsync(string url, string path, IProgress<(long cur, long total)> progress, CancellationToken ct)
    {
        try
        {
            // Returns once the headers arrive, so the body is read in chunks of up to 81920 bytes
            // instead of being buffered.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
            // Total is 0 when the server sends no Content-Length.
            long total = resp.Content.Headers.ContentLength ?? 0, cur = 0;
            using var src = await resp.Content.ReadAsStreamAsync();
            using var dst = File.Create(path);
            var buf = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                await dst.WriteAsync(buf, 0, n, ct);
                cur += n;
                progress.Report((cur, total));
            }
        }
        catch
        {
            // Delete errors are swallowed so that the original exception is the one rethrown.
            try { File.Delete(path); } catch { }
            throw;
        }
    }

    /// <summary>视频号分享链接：取作者/描述/时间，查重，再下载到 savePath/作者/</summary>
    public async Task<(string path, string author, string desc, string createTime)> DownloadWxAsync(
        string url, string savePath, string submittedBy, IProgress<(long cur, long total)> progress,
        CancellationToken ct, Action<string, string>? onMetaReady = null, int queueId = 0)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("Cookie", _cookie);
        using var resp = await _http.SendAsync(req, ct);
        var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
        // Missing keys read as an empty string.
        string Str(string key) => json.TryGetProperty(key, out var v) ? (v.GetString() ?? "") : "";
        if (!resp.IsSuccessStatusCode || !json.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            throw new HttpRequestException(Str("error") is { Length: > 0 } err ? err : $"HTTP {(int)resp.StatusCode}");

        string author = Str("author"), desc = Str("description"), createTime = Str("create_time");
        // Metadata is reported before the duplicate check, so the caller sees it even for a
        // rejected video.
        onMetaReady?.Invoke(author, desc);
        if (ClientDb.ExistsByAuthorAndTime(submittedBy, author, createTime))
            throw new ClientDuplicateVideoException($"{author} {createTime}");

        string dir = Path.Combine(savePath, SanitizeDir(author));
        Directory.CreateDirectory(dir);
        // The name comes from the description or, if that is empty, from the creation time.
        string path = SafePath(dir, (desc.Length > 0 ? desc : createTime) + ".mp4");
        await DownloadFileAsync(Str("video_url"), path, progress, ct);
        return (path, author, desc, createTime);
    }
}
