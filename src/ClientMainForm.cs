/*
 * Main window of a desktop download client. A left navigation panel swaps one of three pages
 * (download queue, settings, profile) into the content area. Queue items come from a manual-add
 * dialog, from periodic pulls of the user's server tasks, or from a 3-second poll of the local
 * ClientDb store. Each item is shown in the waiting list and, while a download session runs, is
 * written into a channel that a single background loop drains, saving each item and moving its row
 * into the paged, filterable done list. Background code reaches the UI only through Invoke or
 * SetStatus. Closing the form cancels both loops and returns interrupted downloads to the waiting
 * state.
 */
using System.Threading.Channels;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

// ══════════════════════════════════════════════════════════════════════════════
//  ClientMainForm
// ══════════════════════════════════════════════════════════════════════════════
internal class ClientMainForm : Form
{
    /// <summary>
    /// The name shown on the profile page. The session cookie is passed into ApiClient rather than
    /// stored here.
    /// </summary>
    readonly string   _username;
    readonly ApiClient _api;
    /// <summary>
    /// Highest local queue id already placed in the waiting list. PollDatabase asks ClientDb for
    /// items after this id, and every path that adds an item raises it, so the same row is not
    /// added twice.
    /// </summary>
    volatile int      _lastQueueId;
    /// <summary>
    /// Created fresh by each StartDownloading call. It is cancelled by StopDownloading and on form
    /// close to interrupt the item currently downloading.
    /// </summary>
    CancellationTokenSource? _dlCts;
    /// <summary>
    /// Set to true once a session is set up, and set back to false only in the download loop's
    /// finally block on the UI thread. EnqueueDownload writes to the channel only while this is
    /// true.
    /// </summary>
    bool              _downloading;
    /// <summary>
    /// A new channel for each download session. It is unbounded with one reader. Completing its
    /// writer stops new items from being accepted.
    /// </summary>
    Channel<ClientDownloadItem>? _dlChannel;
    ClientDownloader? _downloader;
    /// <summary>
    /// Total number of done records matching the current filter, as of the last LoadDonePage. The
    /// paging buttons and the delete-all prompt use it to compute page counts and messages.
    /// </summary>
    int _doneTotalCount;
    /// <summary>
    /// Reflects the auto-pull toggle. RunAutoSync checks it together with the token before it
    /// resets the button itself.
    /// </summary>
    bool _autoSyncRunning;
    CancellationTokenSource? _syncCts;
    /// <summary>
    /// Guards DoSyncPull against overlap, so a slow pull is skipped rather than run twice at once.
    /// </summary>
    bool _syncPullBusy;

    Panel       _pnlNav     = new();
    Panel       _pnlContent = new();
    StatusStrip _statusBar  = new();
    ToolStripStatusLabel _lblStatus = new();
    CNavButton _btnDownload = new(), _btnSettings = new(), _btnProfile = new();

    Panel _pageDownload = new(), _pageSettings = new(), _pageProfile = new();

    Label     _piLblInfo        = new();
    Label     _piLblUpgradeTitle= new();
    CFlatButton _btnUpgrade     = new();
    TextBox   _piOldPwd         = new();
    TextBox   _piNewPwd         = new();
    TextBox   _piNewPwd2        = new();
    Label     _piLblMsg         = new();
    Label     _piLblUpgradeMsg  = new();
    ComboBox  _piCmbPlan        = new();

    SplitContainer _scDownload = new();
    CDarkListView  _lvWaiting  = new();
    CDarkListView  _lvDone     = new();
    CFlatButton    _btnStartDl = new();

    System.Windows.Forms.Timer _pollTimer = new();

    CFlatButton _btnAutoSync = new();
    TextBox     _txtSavePath   = new();
    CFlatButton _btnSaveSettings = new();
    CFlatButton _btnBrowse       = new();

    // Done list filter & paging
    TextBox  _txtFilterTitle = new(), _txtFilterTime = new();
    CFlatButton _btnFilter = new(), _btnClearFilter = new();
    /// <summary>
    /// The page number is 1-based. The page size always matches the selection in _cmbPageSize.
    /// </summary>
    int _donePage = 1, _donePageSize = 50;
    Label _lblPageInfo = new();
    TextBox _txtGotoPage = new();
    ComboBox _cmbPageSize = new();

    /// <summary>
    /// Builds the frame and all three pages before ShowPage runs, because ShowPage only swaps
    /// already-built panels into the content area.
    /// </summary>
    public ClientMainForm(string username, string serverBase, string sessionCookie)
    {
        _username = username;
        // Every server call made by this form goes through this client, which is bound to the base
        // address and cookie given at login.
        _api      = new ApiClient(serverBase, sessionCookie);

        Text            = "网络小红帽(客户端)";
        Size            = new Size(1280, 780);
        MinimumSize     = new Size(900, 600);
        StartPosition   = FormStartPosition.CenterScreen;
        BackColor       = CTheme.BgDark;
        ForeColor       = CTheme.TextPrimary;
        Font            = CTheme.FontMain;
        Icon            = SystemIcons.Shield;

        BuildLayout();
        BuildNavPanel();
        BuildDownloadPage();
        BuildSettingsPage();
        BuildProfilePage();

        ShowPage(0);

        // Poll the local queue for new items
        _pollTimer.Interval = 3000;
        // A WinForms timer ticks on the UI thread through the message loop, so PollDatabase never
        // runs during this constructor or at the same time as other UI handlers.
        _pollTimer.Tick += PollDatabase;
        _pollTimer.Start();

        // Fills the waiting list and sets _lastQueueId before the first poll tick, so the poll
        // only picks up items added afterwards.
        LoadAllQueueItems();

        // First run: show settings page
        if (ClientDb.IsFirstRun())
        {
            // Shows the settings page at start-up when ClientDb reports a first run, so the user
            // sets a save path first; StartDownloading refuses to run without one.
            ShowPage(1);
            SetStatus("欢迎！请先设置保存路径。");
        }

        // Graceful shutdown
        FormClosed += (_, _) =>
        {
            // Stops the producers first (the timer and the auto-pull loop), then closes the
            // channel and cancels the active download. Finally it resets records still marked
            // downloading back to waiting, so the next launch can queue them again.
            _pollTimer.Stop();
            _syncCts?.Cancel();
            _dlChannel?.Writer.TryComplete();
            _dlCts?.Cancel();
            ClientDb.ResetDownloadingToWaiting();
        };
    }

    // ── Layout ───────────────────────────────────────────────────────────
    void BuildLayout()
    {
        // The menu offers only Exit and an About box. The rest of this method creates the
        // navigation panel, the content panel, the status bar and the navigation logo.
        var menu = new MenuStrip { BackColor = CTheme.BgPanel, ForeColor = CTheme.TextPrimary };
        var fileItem = new ToolStripMenuItem("文件");
        fileItem.DropDownItems.Add("退出", null, (_,_) => Close());
        var helpItem = new ToolStripMenuItem("关于");
        helpItem.Click += (_,_) => System.Windows.Forms.MessageBox.Show("网络小红帽(客户端) v1.0", "关于");
        menu.Items.Add(fileItem);
        menu.Items.Add(helpItem);
        Controls.Add(menu);
        MainMenuStrip = menu;

        _pnlNav.Width     = 160;
        _pnlNav.Dock      = DockStyle.Left;
        _pnlNav.BackColor = CTheme.BgPanel;
        _pnlNav.Padding   = new Padding(0, 10, 0, 10);

        _pnlContent.Dock      = DockStyle.Fill;
        _pnlContent.BackColor = CTheme.BgDark;
        _pnlContent.Padding   = new Padding(16);

        _lblStatus.Text      = "就绪";
        _lblStatus.ForeColor = CTheme.TextSecond;
        _statusBar.Items.Add(_lblStatus);
        _statusBar.BackColor = CTheme.BgPanel;
        _statusBar.SizingGrip = false;

        Controls.Add(_pnlContent);
        Controls.Add(_pnlNav);
        Controls.Add(_statusBar);

        var logo = new Label
        {
            Text      = "🧢 网络小红帽",
            Font      = CTheme.FontTitle,
            ForeColor = CTheme.Accent,
            Height    = 44,
            Dock      = DockStyle.Top,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = CTheme.BgPanel,
        };
        var sep = new Panel { Height = 1, Dock = DockStyle.Top, BackColor = CTheme.Border };
        _pnlNav.Controls.Add(logo);
        _pnlNav.Controls.Add(sep);
    }

    /// <summary>
    /// Creates the three navigation buttons. Each one carries its page index (0 download, 1
    /// settings, 2 profile), which its click handler passes to ShowPage.
    /// </summary>
    void BuildNavPanel()
    {
        void Setup(CNavButton btn, string icon, string label, int tag)
        {
            btn.IconText = icon;
            btn.Text      = label;
            btn.Tag       = tag;
            btn.Dock      = DockStyle.Top;
            btn.Height    = 48;
            // The lambda captures this call's own tag, so each button opens its own page.
            btn.Click    += (_,_) => ShowPage(tag);
            _pnlNav.Controls.Add(btn);
        }

        Setup(_btnProfile,  "👤", "个人资料", 2);
        Setup(_btnSettings, "⚙\uFE0F", "设置",     1);
        Setup(_btnDownload, "⬇\uFE0F", "本地下载", 0);
    }

    /// <summary>
    /// Highlights the matching navigation button and puts exactly one page into _pnlContent. Any
    /// index other than 1 or 2 shows the download page.
    /// </summary>
    void ShowPage(int idx)
    {
        _btnDownload.IsActive = idx == 0; _btnSettings.IsActive = idx == 1; _btnProfile.IsActive = idx == 2;
        _btnDownload.Invalidate();        _btnSettings.Invalidate();        _btnProfile.Invalidate();

        _pnlContent.Controls.Clear();
        var page = idx switch { 1 => _pageSettings, 2 => _pageProfile, _ => _pageDownload };
        page.Dock = DockStyle.Fill;
        _pnlContent.Controls.Add(page);

        // The profile is fetched again from the server each time its page is shown. The call is
        // not awaited, so the page appears first and its labels fill in when the response arrives.
        if (idx == 2) _ = RefreshProfilePage();
    }

    // ── Download page ────────────────────────────────────────────────────
    void BuildDownloadPage()
    {
        // Creates the toolbar (start/stop, manual add, auto-pull) and a horizontal split: the
        // waiting list sits on top, and below it are the done list, its filter bar and its paging
        // bar.
        _pageDownload.BackColor = CTheme.BgDark;

        // Toolbar
        var pad = new Panel { Height = 20, Dock = DockStyle.Top, BackColor = CTheme.BgDark };
        var toolbar = new Panel { Height = 44, Dock = DockStyle.Top, BackColor = CTheme.BgPanel,
            Padding = new Padding(8, 4, 8, 4) };
        toolbar.Paint += (_, pe) =>
        {
            using (var pen = new Pen(CTheme.Border)) pe.Graphics.DrawLine(pen, 0, toolbar.Height-1, toolbar.Width, toolbar.Height-1);
        };

        _btnStartDl.Text = "▶ 开始下载";
        _btnStartDl.Width = 100; _btnStartDl.Dock = DockStyle.Left; _btnStartDl.BackColor = CTheme.BgPanel;
        _btnStartDl.Click += ToggleDownload;

        _btnAutoSync.Text = "☁ 自动拉取";
        _btnAutoSync.Width = 100; _btnAutoSync.Dock = DockStyle.Left; _btnAutoSync.BackColor = CTheme.BgPanel;
        _btnAutoSync.Click += ToggleAutoSync;

        var btnManualAdd = new CFlatButton { Text = "+ 手动添加", Width=100, Dock=DockStyle.Left, BackColor=CTheme.BgPanel };
        btnManualAdd.Click += AddManualDownload;

        toolbar.Controls.Add(_btnStartDl);
        toolbar.Controls.Add(btnManualAdd);
        toolbar.Controls.Add(_btnAutoSync);

        // Split
        _scDownload.Dock             = DockStyle.Fill;
        _scDownload.Orientation      = Orientation.Horizontal;
        _scDownload.SplitterWidth    = 4;
        _scDownload.BackColor        = CTheme.Border;
        _scDownload.Panel1.BackColor = _scDownload.Panel2.BackColor = CTheme.BgDark;

        var lblWaiting = new Label
        {
            Text = "  等待下载", ForeColor = CTheme.TextSecond, Font = CTheme.FontSmall,
            Dock = DockStyle.Top, Height=24, Padding=new Padding(4,5,0,0),
            BackColor = Color.FromArgb(245,246,250),
        };

        _lvWaiting.Dock = DockStyle.Fill;
        _lvWaiting.Columns.Add("作者", 180);
        _lvWaiting.Columns.Add("描述", 200);
        _lvWaiting.Columns.Add("下载地址", 300);
        // Column 3 holds the status text that AddToWaitingList writes and that the download loop
        // updates through SubItems[3].
        _lvWaiting.Columns.Add("状态", 80);

        var ctxWaiting = new ContextMenuStrip();
        ctxWaiting.BackColor = CTheme.BgCard; ctxWaiting.ForeColor = CTheme.TextPrimary;
        ctxWaiting.Items.Add("删除", null, DeleteWaitingItem);
        _lvWaiting.ContextMenuStrip = ctxWaiting;

        _scDownload.Panel1.Controls.Add(_lvWaiting);
        _scDownload.Panel1.Controls.Add(lblWaiting);

        var lblDone = new Label
        {
            Text = "  下载完成", ForeColor = CTheme.TextSecond, Font = CTheme.FontSmall,
            Dock = DockStyle.Top, Height=24, Padding=new Padding(4,5,0,0),
            BackColor = Color.FromArgb(245,246,250),
        };

        _lvDone.Dock = DockStyle.Fill;
        _lvDone.Columns.Add("作者", 160);
        _lvDone.Columns.Add("描述", 180);
        _lvDone.Columns.Add("下载地址", 200);
        _lvDone.Columns.Add("本地路径", 220);
        // Column 4 holds the file-availability text. The context menu's Opening handler reads it.
        _lvDone.Columns.Add("状态", 70);

        var ctxDone = new ContextMenuStrip();
        ctxDone.BackColor = CTheme.BgCard; ctxDone.ForeColor = CTheme.TextPrimary;
        ctxDone.Items.Add("播放", null, PlayDoneItem);
        ctxDone.Items.Add("删除", null, DeleteDoneItem);
        ctxDone.Items.Add("-");
        ctxDone.Items.Add("删除全部", null, DeleteAllDoneItems);
        // Enables each menu entry when the menu opens. Index 2 is the separator, so index 3 is
        // "delete all".
        ctxDone.Opening += (_, _) => {
            bool hasSel = _lvDone.SelectedItems.Count > 0;
            // Play is enabled only when the first selected row's column 4 reads "可用", the text
            // LoadDonePage writes when the file existed at load time.
            bool avail = hasSel && _lvDone.SelectedItems[0].SubItems[4].Text == "可用";
            ctxDone.Items[0].Enabled = avail;
            ctxDone.Items[1].Enabled = hasSel;
            ctxDone.Items[3].Enabled = _lvDone.Items.Count > 0;
        };
        _lvDone.ContextMenuStrip = ctxDone;

        // Filter bar - client
        var filterBar = new Panel { Height=36, Dock=DockStyle.Top, BackColor=CTheme.BgPanel, Padding=new Padding(6,4,6,4) };
        // The author and time boxes act on the done list only. Their trimmed text goes to ClientDb
        // unchanged; the tooltips advertise * and ? as wildcards.
        filterBar.Paint += (_,pe) => { using (var pen = new Pen(CTheme.Border)) pe.Graphics.DrawLine(pen,0,filterBar.Height-1,filterBar.Width,filterBar.Height-1); };
        var filterTip = new ToolTip();
        var lbl1 = new Label { Text="作者:",ForeColor=CTheme.TextSecond,Font=CTheme.FontSmall,Width=36,Dock=DockStyle.Left,TextAlign=ContentAlignment.MiddleLeft};
        StyleTb(_txtFilterTitle); _txtFilterTitle.Width=120; _txtFilterTitle.Dock=DockStyle.Left; filterTip.SetToolTip(_txtFilterTitle,"支持 * 和 ?");
        var lbl2 = new Label { Text="  时间:",ForeColor=CTheme.TextSecond,Font=CTheme.FontSmall,Width=44,Dock=DockStyle.Left,TextAlign=ContentAlignment.MiddleLeft};
        StyleTb(_txtFilterTime); _txtFilterTime.Width=140; _txtFilterTime.Dock=DockStyle.Left; filterTip.SetToolTip(_txtFilterTime,"支持 * 和 ?");
        _btnFilter.Text="过滤"; _btnFilter.Width=60; _btnFilter.Dock=DockStyle.Left; _btnFilter.BackColor=CTheme.Accent; _btnFilter.ForeColor=Color.White;
        _btnFilter.Click += (_,_) => ApplyDoneFilter();
        _btnClearFilter.Text="清除"; _btnClearFilter.Width=60; _btnClearFilter.Dock=DockStyle.Left; _btnClearFilter.BackColor=CTheme.BgPanel;
        // Clearing both boxes and reapplying the filter shows page 1 of all done records.
        _btnClearFilter.Click += (_,_) => { _txtFilterTitle.Text=""; _txtFilterTime.Text=""; ApplyDoneFilter(); };
        _txtFilterTitle.KeyDown += (_,ke) => { if(ke.KeyCode==Keys.Return) ApplyDoneFilter(); };
        _txtFilterTime.KeyDown += (_,ke) => { if(ke.KeyCode==Keys.Return) ApplyDoneFilter(); };
        filterBar.Controls.Add(_btnClearFilter); filterBar.Controls.Add(_btnFilter);
        filterBar.Controls.Add(_txtFilterTime); filterBar.Controls.Add(lbl2);
        filterBar.Controls.Add(_txtFilterTitle); filterBar.Controls.Add(lbl1);

        _scDownload.Panel2.Controls.Add(_lvDone);
        _scDownload.Panel2.Controls.Add(BuildClientPagingBar());
        _scDownload.Panel2.Controls.Add(filterBar);
        _scDownload.Panel2.Controls.Add(lblDone);

        _pageDownload.Controls.Add(_scDownload);
        _pageDownload.Controls.Add(toolbar);
        _pageDownload.Controls.Add(pad);
    }

    /// <summary>
    /// Builds the done list's paging bar. Each navigation action clamps the page to the range 1 to
    /// max(1, ceil(total / pageSize)) before reloading. For example, 120 records at 50 per page
    /// gives 3 pages, and 0 records still gives 1 page.
    /// </summary>
    Panel BuildClientPagingBar()
    {
        var bar = new Panel { Height = 34, Dock = DockStyle.Bottom, BackColor = CTheme.BgPanel, Padding = new Padding(6,4,6,4) };
        bar.Paint += (_,pe) => { using (var pen = new Pen(CTheme.Border)) pe.Graphics.DrawLine(pen,0,0,bar.Width,0); };
        _lblPageInfo.ForeColor=CTheme.TextSecond; _lblPageInfo.Font=CTheme.FontSmall; _lblPageInfo.Dock=DockStyle.Left; _lblPageInfo.Width=220; _lblPageInfo.TextAlign=ContentAlignment.MiddleLeft;
        var lblSz = new Label { Text="每页:",ForeColor=CTheme.TextSecond,Font=CTheme.FontSmall,Width=36,Dock=DockStyle.Left,TextAlign=ContentAlignment.MiddleLeft};
        _cmbPageSize.Width=70; _cmbPageSize.Dock=DockStyle.Left;
        _cmbPageSize.DropDownStyle=ComboBoxStyle.DropDownList; _cmbPageSize.Font=CTheme.FontSmall;
        _cmbPageSize.Items.AddRange(new object[]{20,50,100,200,500});
        // The items are boxed ints, and SelectedItem matches by value, so 50 is found. Index 1 is
        // the fallback if the default size is not in the list.
        _cmbPageSize.SelectedItem=_donePageSize; if(_cmbPageSize.SelectedIndex<0) _cmbPageSize.SelectedIndex=1;
        // A new page size makes the old page number meaningless, so the view returns to page 1.
        _cmbPageSize.SelectedIndexChanged+=(_,_)=>{_donePageSize=(int)_cmbPageSize.SelectedItem;_donePage=1;LoadDonePage();};
        var bPrev=new CFlatButton{Text="◀",Width=32,Dock=DockStyle.Left,BackColor=CTheme.BgPanel};
        bPrev.Click+=(_,_)=>{if(_donePage>1){_donePage--;LoadDonePage();}};
        var bNext=new CFlatButton{Text="▶",Width=32,Dock=DockStyle.Left,BackColor=CTheme.BgPanel};
        // Does nothing on the last page. For example, with 120 records at 50 per page, page 3
        // stays on page 3.
        bNext.Click+=(_,_)=>{int tp=Math.Max(1,(int)Math.Ceiling((double)_doneTotalCount/_donePageSize));if(_donePage<tp){_donePage++;LoadDonePage();}};
        var lblGoto=new Label{Text="  跳转:",ForeColor=CTheme.TextSecond,Font=CTheme.FontSmall,Width=46,Dock=DockStyle.Left,TextAlign=ContentAlignment.MiddleLeft};
        StyleTb(_txtGotoPage); _txtGotoPage.Width=46; _txtGotoPage.Dock=DockStyle.Left;
        // Enter jumps to a page. Text that is not a number, or is below 1, is ignored; a number
        // above the last page goes to the last page. For example, typing 9 with 3 pages shows page
        // 3.
        _txtGotoPage.KeyDown+=(_,ke)=>{if(ke.KeyCode!=Keys.Return)return;if(!int.TryParse(_txtGotoPage.Text.Trim(),out int p)||p<1)return;int tp=Math.Max(1,(int)Math.Ceiling((double)_doneTotalCount/_donePageSize));_donePage=Math.Min(p,tp);LoadDonePage();};
        var bGo=new CFlatButton{Text="跳",Width=36,Dock=DockStyle.Left,BackColor=CTheme.BgPanel};
        bGo.Click+=(_,_)=>{if(!int.TryParse(_txtGotoPage.Text.Trim(),out int p)||p<1)return;int tp=Math.Max(1,(int)Math.Ceiling((double)_doneTotalCount/_donePageSize));_donePage=Math.Min(p,tp);LoadDonePage();};
        bar.Controls.Add(bGo); bar.Controls.Add(_txtGotoPage); bar.Controls.Add(lblGoto);
        bar.Controls.Add(bNext); bar.Controls.Add(bPrev); bar.Controls.Add(_cmbPageSize);
        bar.Controls.Add(lblSz); bar.Controls.Add(_lblPageInfo);
        return bar;
    }

    /// <summary>
    /// Any change to the filter restarts at page 1, because the old page may not exist in the new
    /// result.
    /// </summary>
    void ApplyDoneFilter() { _donePage = 1; LoadDonePage(); }

    /// <summary>
    /// Reloads the done list from ClientDb using the current filter text, page and page size, then
    /// stores the total for the paging controls. Each row's Tag holds its item, which the play and
    /// delete handlers read.
    /// </summary>
    void LoadDonePage()
    {
        string filterT = _txtFilterTitle.Text.Trim(), filterTm = _txtFilterTime.Text.Trim();
        var (items, total) = ClientDb.GetDoneItemsFiltered(filterT, filterTm, _donePage, _donePageSize);
        _doneTotalCount = total;
        _lvDone.BeginUpdate(); _lvDone.Items.Clear();
        foreach (var it in items)
        {
            // Availability is checked against the disk when the list loads, so a file removed
            // later keeps showing as available until the next reload.
            var ok = File.Exists(it.LocalPath) ? "可用" : "不可用";
            var lvi = new ListViewItem(it.Title); lvi.SubItems.Add(it.Description);
            lvi.SubItems.Add(it.Url); lvi.SubItems.Add(it.LocalPath); lvi.SubItems.Add(ok);
            lvi.Tag = it; _lvDone.Items.Add(lvi);
        }
        _lvDone.EndUpdate();
        // With 0 records, the label reads page 1 of 1 rather than page 1 of 0.
        int tp = Math.Max(1,(int)Math.Ceiling((double)total/_donePageSize));
        _lblPageInfo.Text = $"第 {_donePage}/{tp} 页  共 {total} 条";
    }

    /// <summary>
    /// Deletes every done record that matches the current filter, not just the visible page. Yes
    /// also removes each local file, No keeps the files, and Cancel does nothing.
    /// </summary>
    void DeleteAllDoneItems(object? s, EventArgs e)
    {
        string filterT = _txtFilterTitle.Text.Trim(), filterTm = _txtFilterTime.Text.Trim();
        string desc = (!string.IsNullOrEmpty(filterT)||!string.IsNullOrEmpty(filterTm))
            ? $"当前过滤结果中的全部 {_doneTotalCount} 条" : $"全部 {_doneTotalCount} 条已完成";
        var res = System.Windows.Forms.MessageBox.Show(
            $"确认删除{desc}记录？\n\n是 — 同时删除本地文件\n否 — 仅删除记录，保留文件\n取消 — 放弃操作",
            "确认删除全部", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        if (res == DialogResult.Cancel) return;
        // The record deletion returns the file paths of the removed records. The file step below
        // uses them, since the records themselves are already gone.
        var paths = ClientDb.DeleteDoneItemsFiltered(filterT, filterTm);
        if (res == DialogResult.Yes)
        {
            int deleted = 0;
            foreach (var p in paths)
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) { try { File.Delete(p); deleted++; } catch { } }
            SetStatus($"已删除 {paths.Count} 条记录，{deleted} 个本地文件");
        }
        else SetStatus($"已删除 {paths.Count} 条记录，本地文件已保留");
        _donePage = 1; LoadDonePage();
    }

    /// <summary>
    /// Stopping only cancels the token and resets the button; the running loop then exits at its
    /// next wait. Starting creates a new token source, so a loop that is still finishing cannot be
    /// revived.
    /// </summary>
    void ToggleAutoSync(object? s, EventArgs e)
    {
        if (_autoSyncRunning)
        {
            _syncCts?.Cancel();
            _autoSyncRunning = false;
            _btnAutoSync.Text = "☁ 自动拉取";
            _btnAutoSync.BackColor = CTheme.BgPanel;
            _btnAutoSync.ForeColor = CTheme.TextPrimary;
            SetStatus("自动拉取已停止");
            return;
        }
        _syncCts = new CancellationTokenSource();
        _autoSyncRunning = true;
        _btnAutoSync.Text = "⏹ 停止拉取";
        _btnAutoSync.BackColor = Color.FromArgb(200, 80, 60);
        _btnAutoSync.ForeColor = Color.White;
        SetStatus("自动拉取已启动");
        _ = RunAutoSync(_syncCts.Token);
    }

    /// <summary>
    /// Pulls, then waits a random 5000 to 10000 ms (the upper bound of Random.Next is exclusive),
    /// then repeats until cancelled. Cancellation usually arrives during the delay as an
    /// OperationCanceledException, which is caught here.
    /// </summary>
    async Task RunAutoSync(CancellationToken ct)
    {
        var rng = new Random();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await DoSyncPull();
                await Task.Delay(rng.Next(5000, 10001), ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Resets the button only if the flag is still set and this loop's token still belongs
            // to the current source. When ToggleAutoSync stops the loop it has already reset the
            // flag, so the button is not reset twice, and a newer session's button is left alone.
            if (_autoSyncRunning && _syncCts?.Token == ct)
            {
                _autoSyncRunning = false;
                Invoke(() =>
                {
                    _btnAutoSync.Text = "☁ 自动拉取";
                    _btnAutoSync.BackColor = CTheme.BgPanel;
                    _btnAutoSync.ForeColor = CTheme.TextPrimary;
                });
            }
        }
    }

    /// <summary>
    /// Fetches the user's tasks from the server, adds those whose URL is not yet stored locally,
    /// then acknowledges every task id it received.
    /// </summary>
    async Task DoSyncPull()
    {
        if (_syncPullBusy) return;
        _syncPullBusy = true;
        try
        {
            var tasks = await _api.FetchMyTasks();
            int added = 0;
            var ackIds = new List<int>();
            foreach (var t in tasks)
            {
                // Every task with a positive server id is acknowledged, including ones skipped
                // below as duplicates.
                if (t.ServerId > 0) ackIds.Add(t.ServerId);
                if (!ClientDb.UrlExists(t.Url))
                {
                    int newId = ClientDb.AddItem(t.Title, t.Description, t.Url, t.IsDirect, t.VideoCreateTime);
                    t.Id = newId;
                    AddToWaitingList(t);
                    // Raising the watermark keeps PollDatabase from adding this row to the waiting
                    // list a second time.
                    if (newId > _lastQueueId) _lastQueueId = newId;
                    // The task is queued only if a download session is running. Otherwise it waits
                    // in the list until the next StartDownloading.
                    EnqueueDownload(t);
                    added++;
                }
            }
            // The acknowledgement is sent only after every task in the batch has been stored. An
            // exception earlier skips it, and the catch below reports the failure in the status
            // bar.
            if (ackIds.Count > 0) await _api.AckTasks(ackIds);
            if (added > 0) SetStatus($"自动拉取：新增 {added} 个任务");
        }
        catch (Exception ex) { SetStatus("自动拉取失败: " + ex.Message); }
        finally { _syncPullBusy = false; }
    }

    /// <summary>
    /// Adds a URL typed by the user, after checking for duplicates. Title and description start
    /// empty; for the non-direct kind they are filled in by the onMetaReady callback during
    /// download.
    /// </summary>
    void AddManualDownload(object? s, EventArgs e)
    {
        using var dlg = new ClientAddDialog();
        if (dlg.ShowDialog() != DialogResult.OK) return;
        if (ClientDb.UrlExists(dlg.ItemUrl))
        {
            System.Windows.Forms.MessageBox.Show("该地址已经添加过了。", "重复地址",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // URLs beginning with this prefix are handled by DownloadWxAsync; every other URL is
        // treated as a direct file download.
        bool isDirect = !dlg.ItemUrl.StartsWith("https://weixin.qq.com/sph/", StringComparison.OrdinalIgnoreCase);
        int newId = ClientDb.AddItem("", "", dlg.ItemUrl, isDirect, "");
        var newItem = new ClientDownloadItem { Id = newId, Url = dlg.ItemUrl, IsDirect = isDirect };
        AddToWaitingList(newItem);
        if (newId > _lastQueueId) _lastQueueId = newId;
        EnqueueDownload(newItem);
    }

    /// <summary>
    /// Rebuilds the waiting list from every stored queue item that is not done, then loads the
    /// first view of the done list.
    /// </summary>
    void LoadAllQueueItems()
    {
        _lvWaiting.Items.Clear(); _lastQueueId = 0;
        var allItems = ClientDb.GetQueueItems(0);
        foreach (var item in allItems)
            if (item.Status != "done") AddToWaitingList(item);
        // The watermark is taken from all items, done ones included, so later polls do not return
        // existing done records again.
        if (allItems.Count > 0) _lastQueueId = allItems.Max(x => x.Id);
        LoadDonePage();
    }

    /// <summary>
    /// Picks up queue rows that appeared in ClientDb since the last check.
    /// </summary>
    void PollDatabase(object? s, EventArgs e)
    {
        var items = ClientDb.GetQueueItems(_lastQueueId);
        if (items.Count == 0) return;

        bool anyNewDone = false;
        foreach (var item in items)
        {
            // New done rows are not shown in the waiting list; one or more of them reloads the
            // done list from page 1.
            if (item.Status == "done") { anyNewDone = true; continue; }
            AddToWaitingList(item);
            // Rows with other statuses, such as downloading, are only displayed and not queued.
            if (item.Status is "waiting" or "failed") EnqueueDownload(item);
        }

        // Moves the watermark to the newest id returned, even if all of those rows were done.
        _lastQueueId = items.Max(x => x.Id);
        if (anyNewDone) { _donePage = 1; LoadDonePage(); }
    }

    void AddToWaitingList(ClientDownloadItem it)
    {
        var lvi = new ListViewItem(it.Title);
        lvi.SubItems.Add(it.Description);
        lvi.SubItems.Add(it.Url);
        // Maps the stored status to column text. downloading and failed have their own labels;
        // every other value shows as waiting.
        lvi.SubItems.Add(it.Status switch { "downloading" => "下载中", "failed" => "失败", _ => "等待中" });
        lvi.Tag = it;
        // Invoke is used when called from the background loop, since ListView rows may only be
        // added on the UI thread.
        if (InvokeRequired) Invoke(() => _lvWaiting.Items.Add(lvi));
        else _lvWaiting.Items.Add(lvi);
    }

    /// <summary>
    /// Appends a done row. The download loop calls LoadDonePage right after this inside the same
    /// Invoke, and that call clears and rebuilds the list.
    /// </summary>
    void AddToDoneList(ClientDownloadItem it)
    {
        var ok = File.Exists(it.LocalPath) ? "可用" : "不可用";
        var lvi = new ListViewItem(it.Title);
        lvi.SubItems.Add(it.Description);
        lvi.SubItems.Add(it.Url);
        lvi.SubItems.Add(it.LocalPath);
        lvi.SubItems.Add(ok);
        lvi.Tag = it;
        if (InvokeRequired) Invoke(() => _lvDone.Items.Add(lvi));
        else _lvDone.Items.Add(lvi);
    }

    // ── Download management ──────────────────────────────────────────────
    void ToggleDownload(object? s, EventArgs e)
    {
        // StartDownloading's task is not awaited. The button state changes inside it before its
        // first await.
        if (_downloading) StopDownloading();
        else StartDownloading();
    }

    /// <summary>
    /// Starts one download session. It first checks the save path, then creates a downloader with
    /// the stored cookie and a new token and channel. It seeds the channel with the waiting and
    /// failed rows in list order, then drains the channel on a thread-pool task.
    /// </summary>
    async Task StartDownloading()
    {
        if (_downloading) return;

        // Settings are read at session start, so changes saved later apply from the next session.
        string savePath = ClientDb.GetSetting("save_path");
        string cookie   = ClientDb.GetSetting("cookie");

        if (string.IsNullOrWhiteSpace(savePath))
        {
            System.Windows.Forms.MessageBox.Show("请先在设置页配置保存路径。", "提示");
            ShowPage(1);
            return;
        }

        // A missing folder is created. If that fails, the error is shown and the session does not
        // start; _downloading stays false.
        try { if (!Directory.Exists(savePath)) Directory.CreateDirectory(savePath); }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show("无法创建保存路径: " + ex.Message, "提示");
            return;
        }

        _downloader = new ClientDownloader(cookie);
        _dlCts      = new CancellationTokenSource();
        _downloading = true;

        _btnStartDl.Text      = "⏹ 停止下载";
        _btnStartDl.BackColor = Color.FromArgb(200, 80, 60);
        _btnStartDl.ForeColor = Color.White;

        _dlChannel = Channel.CreateUnbounded<ClientDownloadItem>(new UnboundedChannelOptions { SingleReader = true });

        foreach (ListViewItem lvi in _lvWaiting.Items)
        {
            var it = (ClientDownloadItem)lvi.Tag!;
            if (it.Status is "waiting" or "failed")
                await _dlChannel.Writer.WriteAsync(it);
        }

        SetStatus("下载已启动…");
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var item in _dlChannel.Reader.ReadAllAsync(_dlCts.Token))
                {
                    // Checked again after each read, so an item already buffered is not started
                    // after a stop request.
                    if (_dlCts.IsCancellationRequested) break;
                    ListViewItem? lvi = null;
                    // Finds this item's row by id on the UI thread. If the user deleted the row in
                    // the meantime, lvi stays null and the item is skipped.
                    Invoke(() => { foreach (ListViewItem x in _lvWaiting.Items) if (((ClientDownloadItem)x.Tag!).Id == item.Id) { lvi = x; break; } });
                    if (lvi == null) continue;

                    // The status is written in three places (item, database, row) so that all stay
                    // in step. On form close the database value is reset to waiting.
                    item.Status = "downloading";
                    ClientDb.UpdateStatus(item.Id, "downloading");
                    Invoke(() => { lvi!.SubItems[3].Text = "下载中"; _lvWaiting.Invalidate(); });
                    SetStatus($"正在下载: {item.Title}");

                    string? tmpFile = null;
                    try
                    {
                        // This Progress is created on a pool thread, so its handler has no UI
                        // context. SetStatus does the thread switch. Worked example: cur 512000
                        // and total 1024000 show "50%"; an unknown total (0) with cur 2048 shows
                        // "2KB".
                        var progress = new Progress<(long cur, long total)>(p =>
                        {
                            var pct = p.total > 0 ? (p.cur * 100 / p.total) + "%" : (p.cur / 1024) + "KB";
                            SetStatus($"下载中: {item.Title} — {pct}");
                        });
                        string savedPath;
                        if (item.IsDirect)
                        {
                            // Each direct download goes into a subfolder named after the sanitized
                            // title. An empty title, or an empty result after sanitizing, falls
                            // back to a fixed folder name.
                            var dirName = ClientDownloader.SanitizeDir(string.IsNullOrWhiteSpace(item.Title) ? "手动" : item.Title);
                            if (string.IsNullOrEmpty(dirName)) dirName = "手动";
                            string saveDir = Path.Combine(savePath, dirName);
                            Directory.CreateDirectory(saveDir);
                            string dlName = string.IsNullOrEmpty(item.Title) ? "video" : item.Title;
                            tmpFile = ClientDownloader.SafePath(saveDir, dlName + ".mp4");
                            // The file name is the title (or "video" when empty) plus .mp4.
                            // ClientDownloader.SafePath builds the final path inside that folder.
                            await _downloader.DownloadFileAsync(item.Url, tmpFile, progress, _dlCts.Token);
                            item.Status = "done"; item.LocalPath = tmpFile;
                            ClientDb.UpdateDone(item.Id, item.Title, item.Description, tmpFile, item.VideoCreateTime);
                            // The row moves from the waiting list to the done list, and the done
                            // page is reloaded in the same UI call.
                            Invoke(() => { _lvWaiting.Items.Remove(lvi!); AddToDoneList(item); LoadDonePage(); });
                            SetStatus($"完成: {item.Title}");
                            tmpFile = null;
                        }
                        else
                        {
                            // Downloads into the save path and returns the saved path, author,
                            // description and creation time; the done record is stored from these
                            // values.
                            var (path, author, desc, createTime) = await _downloader.DownloadWxAsync(
                                item.Url, savePath, "", progress, _dlCts.Token,
                                onMetaReady: (au, de) =>
                                {
                                    item.Title = au;
                                    item.Description = de;
                                    ClientDb.UpdateTitleDesc(item.Id, au, de);
                                    Invoke(() =>
                                    {
                                        lvi!.SubItems[0].Text = au;
                                        lvi!.SubItems[1].Text = de;
                                        lvi!.SubItems[3].Text = "下载中";
                                        _lvWaiting.Invalidate();
                                    });
                                    SetStatus($"正在下载: {au}");
                                },
                                queueId: item.Id);
                            item.Status = "done"; item.LocalPath = path; item.VideoCreateTime = createTime;
                            ClientDb.UpdateDone(item.Id, author, desc, path, createTime);
                            Invoke(() => { _lvWaiting.Items.Remove(lvi!); AddToDoneList(item); LoadDonePage(); });
                            SetStatus($"完成: {author}");
                        }
                    }
                    catch (ClientDuplicateVideoException dupEx)
                    {
                        // A duplicate video removes its queue record and row entirely rather than
                        // marking it failed.
                        ClientDb.DeleteItem(item.Id);
                        Invoke(() => _lvWaiting.Items.Remove(lvi!));
                        SetStatus($"跳过重复视频: {dupEx.Message}");
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled item goes back to waiting in memory, in the database and in
                        // its row, so the next session queues it again. break ends the session.
                        item.Status = "waiting";
                        ClientDb.UpdateStatus(item.Id, "waiting");
                        Invoke(() => { lvi!.SubItems[3].Text = "等待中"; _lvWaiting.Invalidate(); });
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other error marks the item failed and puts the message in its
                        // description column. The loop then goes on to the next item.
                        string reason = ex.Message;
                        item.Status = "failed"; item.Description = reason;
                        ClientDb.UpdateFailed(item.Id, reason);
                        Invoke(() => { lvi!.SubItems[1].Text = reason; lvi!.SubItems[3].Text = "失败"; _lvWaiting.Invalidate(); });
                        SetStatus($"下载失败: {item.Title} — {reason}");
                    }
                }
            }
            finally
            {
                // Runs however the read loop ends. It clears the session flag and restores the
                // button on the UI thread, so a new session can start.
                Invoke(() =>
                {
                    _downloading = false;
                    _btnStartDl.Text = "▶ 开始下载"; _btnStartDl.BackColor = CTheme.BgPanel; _btnStartDl.ForeColor = CTheme.TextPrimary;
                    SetStatus("下载已停止");
                });
            }
        });
    }

    /// <summary>
    /// Completing the writer rejects further enqueues, and cancelling the token interrupts the
    /// current download. The button resets only when the loop's finally block runs.
    /// </summary>
    void StopDownloading()
    {
        _dlChannel?.Writer.TryComplete();
        _dlCts?.Cancel();
        SetStatus("正在停止下载…");
    }

    /// <summary>
    /// TryWrite on an unbounded channel fails only after the writer is completed. With no session,
    /// the item stays in the waiting list until StartDownloading seeds the next channel.
    /// </summary>
    void EnqueueDownload(ClientDownloadItem item)
    {
        if (_downloading && _dlChannel != null)
            _dlChannel.Writer.TryWrite(item);
    }

    /// <summary>
    /// Acts on the first selected row only. If that item is already in the channel, the loop skips
    /// it because its row is gone.
    /// </summary>
    void DeleteWaitingItem(object? s, EventArgs e)
    {
        if (_lvWaiting.SelectedItems.Count == 0) return;
        var lvi = _lvWaiting.SelectedItems[0];  var it = (ClientDownloadItem)lvi.Tag!;
        if (System.Windows.Forms.MessageBox.Show($"确认删除 [{it.Title}]？","确认",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
        ClientDb.DeleteItem(it.Id);  _lvWaiting.Items.Remove(lvi);
    }

    /// <summary>
    /// Yes deletes the record and its local file, No deletes only the record, Cancel does nothing.
    /// The record is removed first, so a failed file delete still leaves the record gone, which the
    /// status message reports.
    /// </summary>
    void DeleteDoneItem(object? s, EventArgs e)
    {
        if (_lvDone.SelectedItems.Count == 0) return;
        var it = (ClientDownloadItem)_lvDone.SelectedItems[0].Tag!;
        var result = System.Windows.Forms.MessageBox.Show($"删除记录 [{it.Title}]？\n同时删除本地文件？","确认",MessageBoxButtons.YesNoCancel);
        if (result == DialogResult.Cancel) return;
        ClientDb.DeleteItem(it.Id);
        if (result == DialogResult.Yes && File.Exists(it.LocalPath))
            try { File.Delete(it.LocalPath); } catch (Exception ex) { SetStatus("记录已删除，本地文件删除失败: " + ex.Message); }
        LoadDonePage();
    }

    /// <summary>
    /// Opens the file with the shell's default program for its type. The file's existence is
    /// checked again here, because the availability column may be stale.
    /// </summary>
    void PlayDoneItem(object? s, EventArgs e)
    {
        if (_lvDone.SelectedItems.Count == 0) return;
        var it = (ClientDownloadItem)_lvDone.SelectedItems[0].Tag!;
        if (!File.Exists(it.LocalPath)) { System.Windows.Forms.MessageBox.Show("文件不存在"); return; }
        Process.Start(new ProcessStartInfo(it.LocalPath) { UseShellExecute = true });
    }

    // ── Settings page ────────────────────────────────────────────────────
    void BuildSettingsPage()
    {
        // A three-column table: labels 110 px, inputs taking the rest, and an 80 px column for the
        // Browse button. Rows span columns 1 and 2 where there is no button.
        _pageSettings.BackColor = CTheme.BgDark;
        var pad = new Panel { Height=20, Dock=DockStyle.Top, BackColor=CTheme.BgDark };
        var titleBar = new Panel { Height=44, Dock=DockStyle.Top, BackColor=CTheme.BgPanel };
        titleBar.Paint += (_,pe)=>{
            using (var pen = new Pen(CTheme.Border)) pe.Graphics.DrawLine(pen,0,titleBar.Height-1,titleBar.Width,titleBar.Height-1);
            TextRenderer.DrawText(pe.Graphics,"基本设置",CTheme.FontTitle,new Rectangle(16,0,200,titleBar.Height),CTheme.TextPrimary,TextFormatFlags.Left|TextFormatFlags.VerticalCenter);
        };
        var body = new Panel { Dock=DockStyle.Fill, BackColor=CTheme.BgCard };
        var tbl = new TableLayoutPanel
        {
            Dock=DockStyle.Top, AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink,
            BackColor=CTheme.BgCard, Padding=new Padding(24,32,24,24), ColumnCount=3,
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));

        // 保存路径 row
        StyleTb(_txtSavePath); _txtSavePath.Dock=DockStyle.Fill;
        _btnBrowse.Text="浏览…"; _btnBrowse.Height=36; _btnBrowse.Dock=DockStyle.Fill;
        _btnBrowse.Click+=(_,_)=>{
            using var b=new FolderBrowserDialog();
            if(b.ShowDialog()==DialogResult.OK) _txtSavePath.Text=b.SelectedPath;
        };
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        tbl.Controls.Add(MakeLabel2("保存路径:"), 0, 0);
        tbl.Controls.Add(_txtSavePath,            1, 0);
        tbl.Controls.Add(_btnBrowse,              2, 0);

        // Server URL row
        var txtServer = new TextBox(); StyleTb(txtServer); txtServer.Dock=DockStyle.Fill;
        // An empty or missing server_url setting shows the built-in default instead. The value is
        // only stored here; _api keeps the base address passed to the constructor.
        txtServer.Text = ClientDb.GetSetting("server_url") is { Length:>0 } sv ? sv : "http://video-server.example";
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        tbl.Controls.Add(MakeLabel2("服务器地址:"), 0, 1);
        tbl.Controls.Add(txtServer,                 1, 1);
        tbl.SetColumnSpan(txtServer, 2);

        // Cookie row
        var txtCookie = new TextBox(); StyleTb(txtCookie);
        // The multi-line cookie box is stored trimmed. StartDownloading passes it to
        // ClientDownloader when a session starts.
        txtCookie.Multiline = true; txtCookie.Height = 160; txtCookie.ScrollBars = ScrollBars.Vertical;
        txtCookie.Dock = DockStyle.Fill;
        txtCookie.Text = ClientDb.GetSetting("cookie");
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 176));
        tbl.Controls.Add(MakeLabel2("Cookie:"), 0, 2);
        tbl.Controls.Add(txtCookie,             1, 2);
        tbl.SetColumnSpan(txtCookie, 2);

        _btnSaveSettings.Text="保存设置"; _btnSaveSettings.Width=120; _btnSaveSettings.Height=36;
        _btnSaveSettings.BackColor=CTheme.Accent; _btnSaveSettings.ForeColor=Color.White;
        _btnSaveSettings.Anchor=AnchorStyles.Left;
        // Saves all three settings at once, whether or not they changed.
        _btnSaveSettings.Click+=(_,_)=>{
            ClientDb.SetSetting("save_path",  _txtSavePath.Text.Trim());
            ClientDb.SetSetting("server_url", txtServer.Text.Trim());
            ClientDb.SetSetting("cookie",     txtCookie.Text.Trim());
            SetStatus("设置已保存");
            System.Windows.Forms.MessageBox.Show("设置已保存！","提示");
        };
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        tbl.Controls.Add(_btnSaveSettings, 1, 3);

        // The save path box is filled from storage when the page is built. Later saves update
        // storage and the box together, so they stay in step.
        _txtSavePath.Text = ClientDb.GetSetting("save_path");

        body.Controls.Add(tbl);
        _pageSettings.Controls.Add(body);
        _pageSettings.Controls.Add(titleBar);
        _pageSettings.Controls.Add(pad);
    }

    static Label MakeLabel2(string text) => new()
    {
        Text=text, ForeColor=CTheme.TextSecond, Font=CTheme.FontSmall,
        Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft,
    };

    /// <summary>
    /// Shared look for the text boxes on the settings page and the filter and paging bars.
    /// </summary>
    static void StyleTb(TextBox tb)
    {
        tb.BackColor=Color.FromArgb(248,249,252); tb.ForeColor=CTheme.TextPrimary;
        tb.BorderStyle=BorderStyle.FixedSingle; tb.Font=CTheme.FontMain;
    }

    // ── Profile Page ──────────────────────────────────────────────────────
    void BuildProfilePage()
    {
        // Password boxes keep a fixed 220 px width with Dock None. AddRow checks Dock and does not
        // stretch controls set to None.
        static void StylePwd(TextBox tb) {
            tb.PasswordChar = '●';
            tb.BackColor = Color.FromArgb(248,249,252);
            tb.ForeColor = CTheme.TextPrimary;
            tb.BorderStyle = BorderStyle.FixedSingle;
            tb.Font = CTheme.FontMain;
            tb.Width = 220; tb.Height = 28;
            tb.Dock = DockStyle.None;
            tb.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        }

        _pageProfile.BackColor = CTheme.BgDark;
        var pad = new Panel { Height=20, Dock=DockStyle.Top, BackColor=CTheme.BgDark };
        var titleBar = new Panel { Height=44, Dock=DockStyle.Top, BackColor=CTheme.BgPanel };
        titleBar.Paint += (_,pe)=>{
            using (var pen = new Pen(CTheme.Border)) pe.Graphics.DrawLine(pen,0,titleBar.Height-1,titleBar.Width,titleBar.Height-1);
            TextRenderer.DrawText(pe.Graphics,"个人资料",CTheme.FontTitle,new Rectangle(16,0,200,titleBar.Height),CTheme.TextPrimary,TextFormatFlags.Left|TextFormatFlags.VerticalCenter);
        };
        var body = new Panel { Dock=DockStyle.Fill, BackColor=CTheme.BgCard, AutoScroll=true };

        // Use a TableLayoutPanel: col0=110px fixed labels, col1=100% inputs
        TableLayoutPanel? tbl = null;
        // Shared row counter for the local helpers below. Each helper adds one RowStyle and
        // advances it, so row styles and cell positions stay in step.
        int row = 0;
        void AddRow(string lbl, Control ctrl, int h = 36)
        {
            var label = new Label { Text=lbl, ForeColor=CTheme.TextSecond, Font=CTheme.FontSmall,
                Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft };
            // Controls with any Dock other than None are stretched to fill their cell. The row
            // height is h + 8, so 44 px by default.
            if (ctrl.Dock != DockStyle.None)
                ctrl.Dock = DockStyle.Fill;
            tbl!.RowStyles.Add(new RowStyle(SizeType.Absolute, h + 8));
            tbl.Controls.Add(label, 0, row);
            tbl.Controls.Add(ctrl,  1, row++);
        }
        void AddSpacer()
        {
            var sep = new Panel { Height=1, BackColor=CTheme.Border, Dock=DockStyle.Fill };
            tbl!.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            tbl.Controls.Add(sep, 0, row);
            tbl.SetColumnSpan(sep, 2);
            row++;
        }
        Label AddHeader(string text)
        {
            var l = new Label { Text=text, Font=CTheme.FontTitle, ForeColor=CTheme.TextPrimary,
                Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft };
            tbl!.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            tbl.Controls.Add(l, 0, row);
            tbl.SetColumnSpan(l, 2);
            row++;
            return l;
        }

        tbl = new TableLayoutPanel
        {
            Dock=DockStyle.Top, AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink,
            BackColor=CTheme.BgCard, Padding=new Padding(24,20,24,20),
            ColumnCount=2,
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The table is assigned here, before any helper call, because the helpers capture tbl
        // through the closure.
        body!.Controls.Add(tbl);

        AddHeader("基本信息");
        _piLblInfo.Font=CTheme.FontSmall; _piLblInfo.ForeColor=CTheme.TextSecond;
        _piLblInfo.AutoSize=false; _piLblInfo.Dock=DockStyle.Fill;
        // The info label gets a fixed 120 px row spanning both columns. RefreshProfilePage writes
        // five lines of text into it.
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute,120));
        tbl.Controls.Add(_piLblInfo,0,row);
        tbl.SetColumnSpan(_piLblInfo,2);
        row++;

        AddSpacer();
        // Replaces the field's initial label with the header actually placed in the table. This
        // lets RefreshProfilePage change the visible header text.
        _piLblUpgradeTitle = AddHeader("升级会员");

        var upPanel = new Panel { Dock=DockStyle.Fill, Height=36 };
        _piCmbPlan.Width=220; _piCmbPlan.Left=0; _piCmbPlan.Top=4;
        _piCmbPlan.DropDownStyle=ComboBoxStyle.DropDownList; _piCmbPlan.Font=CTheme.FontSmall;
        _piCmbPlan.BackColor=Color.FromArgb(248,249,252);
        _piCmbPlan.Items.AddRange(new object[]{"月度会员 ¥30","季度会员 ¥80","半年会员 ¥140","年度会员 ¥250"});
        _piCmbPlan.SelectedIndex=0;

        var btnU=_btnUpgrade;
        btnU.Text="升级"; btnU.Left=228; btnU.Top=4; btnU.Width=80;
        btnU.BackColor=Color.FromArgb(180,134,11); btnU.ForeColor=Color.White;
        // Opens the server's upgrade page in the default browser. The plan selected in the combo
        // box is not passed along.
        btnU.Click+=(_,_)=>
        {
            var url=_api.ServerBase.TrimEnd('/')+"/?upgrade=1";
            Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
        };

        upPanel.Controls.Add(btnU); upPanel.Controls.Add(_piCmbPlan);
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute,46));
        tbl.Controls.Add(upPanel,0,row);
        tbl.SetColumnSpan(upPanel,2);
        row++;

        _piLblUpgradeMsg.Font=CTheme.FontSmall; _piLblUpgradeMsg.Dock=DockStyle.Fill;
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute,24));
        tbl.Controls.Add(_piLblUpgradeMsg,0,row);
        tbl.SetColumnSpan(_piLblUpgradeMsg,2);
        row++;

        AddSpacer();
        AddHeader("修改密码");
        StylePwd(_piOldPwd); StylePwd(_piNewPwd); StylePwd(_piNewPwd2);
        AddRow("原密码：", _piOldPwd);
        AddRow("新密码：", _piNewPwd);
        AddRow("确认密码：", _piNewPwd2);

        _piLblMsg.Font=CTheme.FontSmall; _piLblMsg.Dock=DockStyle.Fill;
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute,24));
        // Empty labels fill column 0, so the message and button line up with the inputs.
        tbl.Controls.Add(new Label(),0,row); // spacer col 0
        tbl.Controls.Add(_piLblMsg,1,row);
        row++;

        var btnP=new CFlatButton{Text="保存密码",Width=120,Height=36,BackColor=CTheme.Accent,ForeColor=Color.White,Dock=DockStyle.None,Anchor=AnchorStyles.Top|AnchorStyles.Left};
        btnP.Click+=async(_,_)=>{
            // The two new-password boxes are compared locally first. The server still receives all
            // three values.
            if(_piNewPwd.Text!=_piNewPwd2.Text){_piLblMsg.ForeColor=CTheme.Danger;_piLblMsg.Text="两次新密码不一致";return;}
            var (ok,err)=await _api.ChangePassword(_piOldPwd.Text,_piNewPwd.Text,_piNewPwd2.Text);
            // On success all three boxes are cleared. On failure the server's error text is shown
            // in the message label.
            if(ok){_piLblMsg.ForeColor=CTheme.Success;_piLblMsg.Text="密码已修改成功";_piOldPwd.Text=_piNewPwd.Text=_piNewPwd2.Text="";}
            else{_piLblMsg.ForeColor=CTheme.Danger;_piLblMsg.Text=err;}
        };
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute,46));
        tbl.Controls.Add(new Label(),0,row); // spacer col 0
        tbl.Controls.Add(btnP,1,row);

        _pageProfile.Controls.Add(body);
        _pageProfile.Controls.Add(titleBar);
        _pageProfile.Controls.Add(pad);
    }

    /// <summary>
    /// Fetches the profile and fills the info label. If the result is missing or its ok flag is not
    /// true, an error text is shown. A response without a profile object leaves the page unchanged.
    /// </summary>
    async Task RefreshProfilePage()
    {
        var prof = await _api.GetProfile();
        if (prof is null) { _piLblInfo.Text="无法加载个人信息"; return; }
        if (!prof.Value.TryGetProperty("ok",out var okEl)||!okEl.GetBoolean()) { _piLblInfo.Text="无法加载个人信息"; return; }
        if (!prof.Value.TryGetProperty("profile",out var p)) return;

        string email     = p.TryGetProperty("email",out var em)?em.GetString()??"":"";
        // A missing max_tasks becomes -1, which shows as unlimited below. A missing task_count
        // shows as 0.
        int maxTasks     = p.TryGetProperty("max_tasks",out var mt)?mt.GetInt32():-1;
        int taskCount    = p.TryGetProperty("task_count",out var tc)?tc.GetInt32():0;
        bool prem        = p.TryGetProperty("premium_active",out var pa)&&pa.GetBoolean();
        string premUntil = p.TryGetProperty("premium_until",out var pu)?pu.GetString()??"":"";
        string createdAt = p.TryGetProperty("created_at",out var cr)?cr.GetString()??"":"";

        string maxTaskStr = prem ? "无限制（会员）" : (maxTasks<0?"无限制":maxTasks.ToString());
        // Only the text before the first space of premium_until is shown. For example, the value
        // "x y" shows as "x".
        string premStatus = prem ? "⭐ 会员有效，到期："+premUntil.Split(' ')[0] : "普通用户";
        _piLblInfo.Text = $"用户名：{_username}\r\n邮箱：{email}\r\n任务数：{taskCount} / {maxTaskStr}\r\n会员：{premStatus}\r\n注册时间：{createdAt}";

        // Members see renewal wording and renewal plans, and other users see upgrade wording. The
        // header label used here is the one AddHeader returned.
        if (prem)
        {
            _piLblUpgradeTitle.Text="付费会员延期";
            _btnUpgrade.Text="延期";
            _piCmbPlan.Items.Clear();
            _piCmbPlan.Items.AddRange(new object[]{"月度延期 ¥30","季度延期 ¥80","半年延期 ¥140","年度延期 ¥250"});
        }
        else
        {
            _piLblUpgradeTitle.Text="升级会员";
            _btnUpgrade.Text="升级";
            _piCmbPlan.Items.Clear();
            _piCmbPlan.Items.AddRange(new object[]{"月度会员 ¥30","季度会员 ¥80","半年会员 ¥140","年度会员 ¥250"});
        }
        // Items.Clear leaves no selection, so the first plan is selected again after each refresh.
        if (_piCmbPlan.SelectedIndex<0) _piCmbPlan.SelectedIndex=0;
    }

    /// <summary>
    /// Safe to call from any thread. Off the UI thread it uses Invoke, which blocks the caller
    /// until the label has been updated.
    /// </summary>
    void SetStatus(string msg)
    {
        if (InvokeRequired) Invoke(() => _lblStatus.Text = msg);
        else _lblStatus.Text = msg;
    }
}
