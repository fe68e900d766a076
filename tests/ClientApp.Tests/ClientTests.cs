/*
 * Drives the WinForms client's login, main and dialog forms end to end against a Python stub
 * server, and checks both the screen and the ClientDb queue. One StandIn fixture starts that
 * server for the whole "ui" collection and kills it at the end. The tests reach private controls
 * through reflection and pump the message loop with Until while async work completes. They answer
 * modal windows from a timer via Answer, which must be armed before the click that opens them.
 * LoginAs and Open put each test in its own user's queue, and Dispose closes every form between
 * tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

/// <summary>
/// Parallelization is off and one StandIn fixture is shared, so the server starts once and no two
/// tests touch forms or the static ClientDb at the same time.
/// </summary>
[CollectionDefinition("ui", DisableParallelization = true)]
public class UiCollection : ICollectionFixture<StandIn> { }

/// <summary>stubs/server.py with tests/seed.json: the video server on 18080, share links on 443.</summary>
public class StandIn : IDisposable
{
    /// <summary>
    /// Must agree with the --port 18080 passed to the server below.
    /// </summary>
    public const string Base = "http://127.0.0.1:18080";
    readonly Process _server;

    public StandIn()
    {
        // Walks up from the test output directory until it reaches the folder that holds
        // stubs/server.py, which is then taken as the repository root.
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "server.py"))) dir = Path.GetDirectoryName(dir)!;
        string stubs = Path.Combine(dir, "stubs");
        // --page-size 2 makes the server page its listings in twos, so the pull test needs several
        // requests to collect its four tasks.
        _server = Process.Start(new ProcessStartInfo("python3",
            $"\"{stubs}/server.py\" \"{dir}/tests/seed.json\" --port 18080 --page-size 2 --cert \"{stubs}/certs/cert.pem\" --key \"{stubs}/certs/key.pem\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Reading this one line is the readiness handshake; without it the first login could reach
        // a port that is not yet listening.
        _server.StandardOutput.ReadLine(); // printed once both ports listen
    }

    /// <summary>
    /// Runs once, after the last test in the collection.
    /// </summary>
    public void Dispose() => _server.Kill();
}

[Collection("ui")]
public class ClientTests : IDisposable
{
    const string Base = StandIn.Base;

    /// <summary>
    /// Reads a private instance field by name. Renaming a field in the forms breaks the tests only
    /// at run time, as a NullReferenceException or an InvalidCastException.
    /// </summary>
    static T F<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// Depth-first pre-order: each child comes before its own descendants, and the root itself is
    /// left out.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    /// <summary>
    /// Matches the exact Text. First throws if no control of that type carries the text.
    /// </summary>
    static T Find<T>(Control root, string text) where T : Control => All(root).OfType<T>().First(x => x.Text == text);
    /// <summary>
    /// A fresh empty directory on every call, so downloads from different tests never share a path.
    /// </summary>
    static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    /// <summary>Pumps the UI thread until cond holds (false after 20 s).</summary>
    static bool Until(Func<bool> cond)
    {
        // DoEvents runs queued UI messages, so continuations posted to this thread and WinForms
        // timers such as Answer's still fire while the test waits.
        var sw = Stopwatch.StartNew();
        while (!cond())
        {
            // Returns false rather than throwing, so callers that ignore the result, such as
            // LoginAs, carry on after 20 s.
            if (sw.ElapsedMilliseconds > 20000) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>
    /// Pumps messages until the task finishes, then reads Result, which rethrows a fault wrapped in
    /// AggregateException.
    /// </summary>
    static T Wait<T>(Task<T> t) { Assert.True(Until(() => t.IsCompleted)); return t.Result; }

    /// <summary>Each step answers the next modal window (a MessageBox or a dialog), from a timer.</summary>
    static void Answer(params Action<Form>[] steps)
    {
        // Each modal form is answered only once. Without this set, the same dialog would match
        // again on the next tick before it closes.
        var done = new HashSet<Form>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // The timer ticks on the UI thread inside the modal loop, so it sees the window that
            // blocks the click. The newest unanswered visible modal is picked, and the tests rely
            // on message boxes being listed as forms.
            var m = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && !done.Contains(x));
            if (m == null) return;
            done.Add(m);
            // Stops before running the last step. With Answer(Fill, ok), tick one runs Fill on the
            // add dialog (count 1). The later message box makes the count 2, which equals 2, so
            // the timer stops and the box gets OK.
            if (done.Count == steps.Length) timer.Stop();
            steps[done.Count - 1](m);
        };
        timer.Start();
    }

    static LoginForm LoginAs(string user, string pwd)
    {
        var f = new LoginForm();
        f.Show();
        F<TextBox>(f, "_txtServer").Text = Base;
        F<TextBox>(f, "_txtUser").Text = user;
        F<TextBox>(f, "_txtPwd").Text = pwd;
        F<CFlatButton>(f, "_btnLogin").PerformClick();
        // Login either closes with OK or replaces the logging-in text with an error, and both end
        // the wait. The caller decides which counts as success.
        Until(() => f.DialogResult == DialogResult.OK || F<Label>(f, "_lblMsg").Text != "正在登录…");
        return f;
    }

    static ClientMainForm Open(string user, string? savePath = null, Action? queue = null)
    {
        // A null savePath gets a fresh directory. Passing "" keeps the path empty, which the
        // settings test uses to reach the first-run page.
        ClientDb.SetSetting("save_path", savePath ?? NewDir());
        var login = LoginAs(user, "pw");
        Assert.Equal(DialogResult.OK, login.DialogResult);
        // Runs after login and before the main form is built, so items land in this user's queue
        // and are there when the form first loads.
        queue?.Invoke();
        var f = new ClientMainForm(login.LoggedInUser, login.ServerBase, login.SessionCookie);
        f.Show();
        return f;
    }

    public void Dispose()
    {
        // ToList takes a copy because closing a form removes it from OpenForms.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
    }

    [Fact]
    public void Login_WrongPasswordStaysOpen_RightOneGivesTokenAndOwnQueueFile()
    {
        var bad = LoginAs("login", "nope");
        Assert.True(bad.Visible);
        Assert.Equal("用户名或密码错误", F<Label>(bad, "_lblMsg").Text);

        var ok = LoginAs("login", "pw");
        Assert.Equal(DialogResult.OK, ok.DialogResult);
        // The session cookie is 32 lowercase hex characters, and the queue database file is named
        // after the user.
        Assert.Matches("^[0-9a-f]{32}$", ok.SessionCookie);
        Assert.Equal("client_login.db", Path.GetFileName(ClientDb.DbPath));
        Assert.True(File.Exists(ClientDb.DbPath));
    }

    [Fact]
    public void Settings_FirstRunOpensSettings_SaveStoresPathServerAndCookie()
    {
        var f = Open("settings", "");
        var page = F<Panel>(f, "_pageSettings");
        // On first run, the settings page is the panel shown in the content area.
        Assert.Same(page, F<Panel>(f, "_pnlContent").Controls[0]);

        var tbl = All(page).OfType<TableLayoutPanel>().First();
        F<TextBox>(f, "_txtSavePath").Text = "/tmp/videos";
        // Cells (1,1) and (1,2) hold the server and cookie boxes, so any layout change moves these
        // lookups.
        tbl.GetControlFromPosition(1, 1).Text = "http://server.test";
        tbl.GetControlFromPosition(1, 2).Text = "k=v";
        // Armed before the click, because PerformClick blocks in the confirmation box's modal
        // loop.
        Answer(m => m.DialogResult = DialogResult.OK);
        F<CFlatButton>(f, "_btnSaveSettings").PerformClick();

        Assert.Equal("/tmp/videos", ClientDb.GetSetting("save_path"));
        Assert.Equal("http://server.test", ClientDb.GetSetting("server_url"));
        Assert.Equal("k=v", ClientDb.GetSetting("cookie"));
    }

    [Fact]
    public void ManualAdd_LinkLandsInWaitingAndQueue_SameLinkAgainDoesNot()
    {
        var f = Open("manual");
        var add = Find<CFlatButton>(f, "+ 手动添加");
        const string url = Base + "/media/m1.mp4";
        // The spaces around the URL check that input is trimmed before storing and comparing.
        void Fill(Form d) { F<TextBox>(d, "_txtUrl").Text = " " + url + " "; Find<CFlatButton>(d, "确定").PerformClick(); }

        Answer(Fill);
        add.PerformClick();
        // The second add of the same link also raises a message box, which gets OK. The list and
        // the queue still hold a single row.
        Answer(Fill, m => m.DialogResult = DialogResult.OK);
        add.PerformClick();

        var lv = F<CDarkListView>(f, "_lvWaiting");
        Assert.Equal(url, Assert.Single(lv.Items.Cast<ListViewItem>()).SubItems[2].Text);
        Assert.Equal(url, Assert.Single(ClientDb.GetQueueItems()).Url);
    }

    [Fact]
    public void AutoPull_AddsEachTaskOnceWithThoseBehindHasMore_AndAcknowledgesThem()
    {
        var f = Open("pull");
        var btn = F<CFlatButton>(f, "_btnAutoSync");
        btn.PerformClick();
        // The first click starts auto-pull and the second stops it once the status reports four
        // new tasks.
        Assert.True(Until(() => F<ToolStripStatusLabel>(f, "_lblStatus").Text == "自动拉取：新增 4 个任务"));
        btn.PerformClick();

        // Sorted by the URL column, so the check does not depend on arrival order.
        var rows = F<CDarkListView>(f, "_lvWaiting").Items.Cast<ListViewItem>().OrderBy(i => i.SubItems[2].Text).ToList();
        Assert.Equal(new[] { Base + "/media/a1.mp4", Base + "/media/a2.mp4", Base + "/media/a3.mp4", "https://weixin.qq.com/sph/v1" },
                     rows.Select(i => i.SubItems[2].Text));
        // the trailing "(user)" is cut from titles; a title that is only "(x)" stays
        Assert.Equal(new[] { "片段 ", "片段 ", "片段 ", "(x)" }, rows.Select(i => i.Text));
        // An empty second fetch shows the client acknowledged every pulled task to the server.
        Assert.Empty(Wait(F<ApiClient>(f, "_api").FetchMyTasks()));
    }

    [Fact]
    public void Download_DirectAndShareLinksEndDone_404Fails_SecondShareLinkDropped()
    {
        var dir = NewDir();
        ClientDb.SetSetting("cookie", "wxsid=1");
        int dup = 0;
        var f = Open("dl", dir, () =>
        {
            ClientDb.AddItem("直链", "", Base + "/media/m1.mp4", true);
            ClientDb.AddItem("", "", "https://weixin.qq.com/sph/v1", false);
            ClientDb.AddItem("坏链", "", Base + "/media/none.mp4", true);
            // The second share link's id is kept to show that the run drops it from the queue.
            dup = ClientDb.AddItem("", "", "https://weixin.qq.com/sph/v1?again", false);
        });
        var waiting = F<CDarkListView>(f, "_lvWaiting");
        var start = F<CFlatButton>(f, "_btnStartDl");
        start.PerformClick();
        // Rows leave the waiting list as they finish, so one left means only the failure stays.
        Assert.True(Until(() => waiting.Items.Count == 1));
        Assert.DoesNotContain(ClientDb.GetQueueItems(), i => i.Id == dup);

        var failed = Assert.Single(waiting.Items.Cast<ListViewItem>());
        Assert.Equal("失败", failed.SubItems[3].Text);
        Assert.Contains("404", failed.SubItems[1].Text);
        var done = F<CDarkListView>(f, "_lvDone").Items.Cast<ListViewItem>().ToList();
        Assert.Equal(2, done.Count);
        Assert.Contains(done, i => i.Text == "作者甲" && i.SubItems[1].Text == "描述一");
        // Files are saved as save_path/author/title.mp4. The direct link uses its own title for
        // both parts, while the share link takes author and description from the server.
        Assert.Equal(50000, new FileInfo(Path.Combine(dir, "直链", "直链.mp4")).Length);
        Assert.Equal(40000, new FileInfo(Path.Combine(dir, "作者甲", "描述一.mp4")).Length);

        // A second click while idle must end with the button back at its start label.
        start.PerformClick();
        Assert.True(Until(() => start.Text == "▶ 开始下载"));
    }

    [Fact]
    public void Download_StoppedMidFile_GoesBackToWaitingAndEndsDoneOnNextStart()
    {
        // Port 0 lets the OS pick a free port, read back through LocalEndpoint below.
        var srv = new TcpListener(IPAddress.Loopback, 0);
        srv.Start();
        _ = Task.Run(async () =>
        {
            // This connection is held open and never answered, so the first download stays in
            // progress until it is stopped.
            var held = await srv.AcceptTcpClientAsync(); // the first request gets no answer
            using var c = await srv.AcceptTcpClientAsync();
            var s = c.GetStream();
            // A single read is assumed to take the whole request. The reply is a 5-byte body with
            // Connection: close.
            await s.ReadAsync(new byte[4096], 0, 4096);
            var resp = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 5\r\nConnection: close\r\n\r\nvideo");
            await s.WriteAsync(resp, 0, resp.Length);
        });
        var f = Open("resume", queue: () => ClientDb.AddItem("续", "", $"http://127.0.0.1:{((IPEndPoint)srv.LocalEndpoint).Port}/v.mp4", true));
        var waiting = F<CDarkListView>(f, "_lvWaiting");
        var start = F<CFlatButton>(f, "_btnStartDl");
        start.PerformClick();
        // Stop is pressed only once the row shows the downloading state. Afterwards the row must
        // return to waiting.
        Assert.True(Until(() => waiting.Items[0].SubItems[3].Text == "下载中"));
        start.PerformClick();
        Assert.True(Until(() => start.Text == "▶ 开始下载"));
        Assert.Equal("等待中", waiting.Items[0].SubItems[3].Text);

        // The restart opens a second connection, which gets the body, so the row finishes and its
        // queue status becomes done.
        start.PerformClick();
        Assert.True(Until(() => waiting.Items.Count == 0));
        Assert.Equal("done", Assert.Single(ClientDb.GetQueueItems()).Status);
        srv.Stop();
    }

    [Fact]
    public void QueuePoll_RowAddedFromOutsideShowsAfterTheTimer()
    {
        var f = Open("poll");
        // Written straight to the database after the form is open. Only the form's poll timer can
        // bring it onto the list.
        ClientDb.AddItem("外部", "", "http://outside.test/a.mp4", true);
        Assert.True(Until(() => F<CDarkListView>(f, "_lvWaiting").Items.Count == 1));
    }

    [Fact]
    public void DoneList_FiltersByAuthorAndTime_Pages_DeletesAllFiltered()
    {
        var f = Open("done", queue: () =>
        {
            for (int i = 1; i <= 25; i++)
            {
                // Item i is created at 08:00 on day i of one month. Even i gets one author prefix
                // and odd i another, and the second UpdateDone argument fills the first column.
                int id = ClientDb.AddItem("", "", $"http://x.test/{i}", true, $"2026-11-{i:00} 08:00:00");
                ClientDb.UpdateDone(id, i % 2 == 0 ? $"张三{i}" : $"李四{i}", "", "", "");
            }
        });
        var lv = F<CDarkListView>(f, "_lvDone");
        var info = F<Label>(f, "_lblPageInfo");
        // A page size of 20 splits 25 rows into 20 and 5.
        F<ComboBox>(f, "_cmbPageSize").SelectedItem = 20;
        Assert.Equal((20, "第 1/2 页  共 25 条"), (lv.Items.Count, info.Text));
        Find<CFlatButton>(f, "▶").PerformClick();
        Assert.Equal((5, "第 2/2 页  共 25 条"), (lv.Items.Count, info.Text));

        F<TextBox>(f, "_txtFilterTitle").Text = "张?*";
        F<TextBox>(f, "_txtFilterTime").Text = "2026-11-1?*";
        F<CFlatButton>(f, "_btnFilter").PerformClick();
        // The title pattern keeps even i and the time pattern keeps days 10 to 19, leaving 10, 12,
        // 14, 16 and 18, newest first.
        Assert.Equal(new[] { "张三18", "张三16", "张三14", "张三12", "张三10" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));

        Answer(m => m.DialogResult = DialogResult.No);
        // Menu item 3 deletes every filtered record. The prompt is answered No, yet the records
        // still go, leaving 25 − 5 = 20.
        lv.ContextMenuStrip.Items[3].PerformClick();
        F<CFlatButton>(f, "_btnClearFilter").PerformClick();
        Assert.Equal("第 1/1 页  共 20 条", info.Text);
        Assert.DoesNotContain(lv.Items.Cast<ListViewItem>(), i => i.Text == "张三12");
    }

    [Fact]
    public void DoneFilter_PercentAndUnderscoreMatchOnlyThemselves()
    {
        // A random user gives an empty database, so the matches are exact.
        ClientDb.SwitchUser("rules_" + Path.GetRandomFileName().Replace(".", ""));
        foreach (var t in new[] { "50%off", "50xoff", "a_b", "axb" })
            ClientDb.UpdateDone(ClientDb.AddItem(t, "", t, true), t, "", "", "");
        // % and _ match themselves, not SQL LIKE wildcards: "50%*" skips "50xoff" and "a_?" skips
        // "axb".
        Assert.Equal(new[] { "50%off" }, ClientDb.GetDoneItemsFiltered("50%*", "", 1, 50).Items.Select(i => i.Title));
        Assert.Equal(new[] { "a_b" }, ClientDb.GetDoneItemsFiltered("a_?", "", 1, 50).Items.Select(i => i.Title));
    }

    [Fact]
    public void DoneList_DeleteWhenTheFileCannotGo_SaysSoAndKeepsRunning()
    {
        // The immutable flag stands in for Windows' lock on a file that a player holds open.
        string file = Path.Combine(NewDir(), "v.mp4");
        File.WriteAllText(file, "video");
        var f = Open("donedel", queue: () => ClientDb.UpdateDone(ClientDb.AddItem("", "", "http://x.test/v", true), "删我", "", file, ""));
        // The finally below clears the flag, so the temporary file can be removed later.
        Process.Start("chattr", $"+i \"{file}\"").WaitForExit();
        try
        {
            var lv = F<CDarkListView>(f, "_lvDone");
            lv.Items[0].Selected = true;
            Answer(m => m.DialogResult = DialogResult.Yes);
            // Menu item 1 deletes the selected row, and Yes confirms. The record goes while the
            // file remains, and the status line reports the failed file delete.
            lv.ContextMenuStrip.Items[1].PerformClick();
            Assert.Empty(lv.Items);
            Assert.True(File.Exists(file));
            Assert.StartsWith("记录已删除，本地文件删除失败", F<ToolStripStatusLabel>(f, "_lblStatus").Text);
        }
        finally { Process.Start("chattr", $"-i \"{file}\"").WaitForExit(); }
    }

    [Fact]
    public void Profile_ShowsServerData_ChecksAndChangesPassword()
    {
        var f = Open("profile");
        F<CNavButton>(f, "_btnProfile").PerformClick();
        var info = F<Label>(f, "_piLblInfo");
        // Profile data loads from the server asynchronously, so the test waits for it before
        // reading the counts.
        Assert.True(Until(() => info.Text.Contains("邮箱：p@example.com")));
        Assert.Contains("任务数：2 / 9", info.Text);

        var msg = F<Label>(f, "_piLblMsg");
        var save = Find<CFlatButton>(f, "保存密码");
        // msg is cleared first, so Until waits for this click's message rather than the last one.
        string Change(string old, string pwd, string pwd2)
        {
            F<TextBox>(f, "_piOldPwd").Text = old; F<TextBox>(f, "_piNewPwd").Text = pwd; F<TextBox>(f, "_piNewPwd2").Text = pwd2;
            msg.Text = "";
            save.PerformClick();
            Until(() => msg.Text != "");
            return msg.Text;
        }
        // A mismatch is reported even with a wrong old password, so the comparison happens before
        // the server is asked.
        Assert.Equal("两次新密码不一致", Change("wrong", "a", "b"));
        Assert.Equal("原密码错误", Change("wrong", "new", "new"));
        Assert.Equal("密码已修改成功", Change("pw", "new", "new"));
        // The server now rejects the old password and accepts the new one.
        Assert.False(Wait(ApiClient.Login(Base, "profile", "pw")).ok);
        Assert.True(Wait(ApiClient.Login(Base, "profile", "new")).ok);
    }

    [Fact]
    public void WaitingList_DeleteConfirmedRemovesRowFromListAndQueue()
    {
        var f = Open("waitdel", queue: () => ClientDb.AddItem("待删", "", "http://x.test/del.mp4", true));
        var lv = F<CDarkListView>(f, "_lvWaiting");
        lv.Items[0].Selected = true;
        Answer(m => m.DialogResult = DialogResult.Yes);
        // In the waiting list, menu item 0 is delete.
        lv.ContextMenuStrip.Items[0].PerformClick();
        Assert.Empty(lv.Items);
        Assert.Empty(ClientDb.GetQueueItems());
    }

    [Fact]
    public void Upgrade_OpensTheServersUpgradePage()
    {
        // Mono looks a URL up as a program on PATH before it turns to xdg-open (which this Mono
        // finds but does not run), so a script whose path spells the page records its opening.
        var bin = NewDir();
        string log = Path.Combine(bin, "opened"), page = bin + "/" + Base.Replace("//", "/") + "/?upgrade=1";
        Directory.CreateDirectory(Path.GetDirectoryName(page)!);
        File.WriteAllText(page, $"#!/bin/sh\ntouch '{log}'\n");
        Process.Start("chmod", $"+x \"{page}\"").WaitForExit();
        // Prepended so the lookup finds the script before anything else on PATH.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

        var f = Open("upgrade");
        F<CNavButton>(f, "_btnProfile").PerformClick();
        F<CFlatButton>(f, "_btnUpgrade").PerformClick();
        Assert.True(Until(() => File.Exists(log)));
    }
}
