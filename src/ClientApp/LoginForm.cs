/*
 * Asks for a server address, user name and password, filled in from stored settings, and checks
 * them through the API client. On success it stores the entered values, switches local data to
 * that user, and exposes the user, server and session token before closing with an OK result, so
 * the caller reads them after ShowDialog returns. Failures and connection errors stay in the
 * dialog as a message.
 */
namespace ClientApp;

/// <summary>登录窗口：成功后切换到该用户的本地队列文件</summary>
internal class LoginForm : Form
{
    TextBox     _txtServer = new(), _txtUser = new(), _txtPwd = new();
    CFlatButton _btnLogin  = new();
    Label       _lblMsg    = new();

    public string LoggedInUser  { get; private set; } = "";
    public string ServerBase    { get; private set; } = "";
    public string SessionCookie { get; private set; } = "";

    public LoginForm()
    {
        Text            = "网络小红帽(客户端) - 登录";
        ClientSize      = new Size(380, 250);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        StartPosition   = FormStartPosition.CenterScreen;
        BackColor       = CTheme.BgCard;
        ForeColor       = CTheme.TextPrimary;
        Font            = CTheme.FontMain;

        // Running top offset shared with AddRow. Each row moves it down 40 pixels, so after three
        // rows it is 144; the message label goes there and the button 30 pixels lower.
        int y = 24;
        void AddRow(string label, TextBox tb)
        {
            Controls.Add(new Label { Text = label, ForeColor = CTheme.TextSecond, Left = 24, Top = y + 4, Width = 90 });
            tb.Left = 120; tb.Top = y; tb.Width = 230; tb.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(tb);
            y += 40;
        }
        AddRow("服务器地址:", _txtServer);
        AddRow("用户名:", _txtUser);
        AddRow("密码:", _txtPwd);
        _txtPwd.PasswordChar = '●';

        _txtServer.Text = ClientDb.GetSetting("server_url");
        _txtUser.Text   = ClientDb.GetSetting("saved_username");
        _txtPwd.Text    = ClientDb.GetSetting("saved_password");

        _lblMsg.Left = 24; _lblMsg.Top = y; _lblMsg.Width = 330; _lblMsg.ForeColor = CTheme.Danger;
        _btnLogin.Text = "登录"; _btnLogin.Left = 120; _btnLogin.Top = y + 30; _btnLogin.Width = 120; _btnLogin.Height = 36;
        _btnLogin.BackColor = CTheme.Accent; _btnLogin.ForeColor = Color.White;
        _btnLogin.Click += async (_, _) => await DoLogin();
        Controls.Add(_lblMsg);
        Controls.Add(_btnLogin);
        AcceptButton = _btnLogin;
    }

    async Task DoLogin()
    {
        string server = _txtServer.Text.Trim(), user = _txtUser.Text.Trim(), pwd = _txtPwd.Text;
        // Only user name and password are required; the server text is passed on as typed, and the
        // password is not trimmed.
        if (user.Length == 0 || pwd.Length == 0) { _lblMsg.Text = "请输入用户名和密码"; return; }
        // The button stays disabled while the request runs, so repeated clicks or Enter cannot
        // start a second login.
        _btnLogin.Enabled = false; _lblMsg.Text = "正在登录…";
        try
        {
            // Only the success flag, the error text and the token are used from the login result.
            var (ok, err, token, _, _, _, _) = await ApiClient.Login(server, user, pwd);
            if (!ok) { _lblMsg.Text = err; return; }
            // Settings are written only after the server accepts the credentials.
            ClientDb.SetSetting("server_url", server);
            ClientDb.SetSetting("saved_username", user);
            ClientDb.SetSetting("saved_password", pwd);
            ClientDb.SwitchUser(user);
            // These are set before DialogResult so they are ready when ShowDialog returns.
            LoggedInUser = user; ServerBase = server; SessionCookie = token;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { _lblMsg.Text = "无法连接服务器: " + ex.Message; }
        finally { _btnLogin.Enabled = true; }
    }
}
