/*
 * Small modal dialog that asks for one download address and hands it back trimmed through ItemUrl
 * once the user confirms.
 */
namespace ClientApp;

/// <summary>手动添加下载地址</summary>
internal class ClientAddDialog : Form
{
    TextBox _txtUrl = new();

    /// <summary>
    /// Trimmed, so an address made only of spaces counts as empty.
    /// </summary>
    public string ItemUrl => _txtUrl.Text.Trim();

    public ClientAddDialog()
    {
        Text            = "手动添加";
        ClientSize      = new Size(460, 120);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = MinimizeBox = false;
        StartPosition   = FormStartPosition.CenterParent;
        BackColor       = CTheme.BgCard;
        Font            = CTheme.FontMain;

        Controls.Add(new Label { Text = "下载地址:", ForeColor = CTheme.TextSecond, Left = 16, Top = 22, Width = 80 });
        _txtUrl.Left = 100; _txtUrl.Top = 18; _txtUrl.Width = 340; _txtUrl.BorderStyle = BorderStyle.FixedSingle;
        var btnOk = new CFlatButton { Text = "确定", Left = 250, Top = 64, Width = 90, Height = 32, BackColor = CTheme.Accent, ForeColor = Color.White };
        var btnCancel = new CFlatButton { Text = "取消", Left = 350, Top = 64, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
        // OK is set only for a non-empty address; otherwise the click does nothing and the dialog
        // stays open.
        btnOk.Click += (_, _) => { if (ItemUrl.Length > 0) DialogResult = DialogResult.OK; };
        Controls.AddRange(new Control[] { _txtUrl, btnOk, btnCancel });
        // Enter runs the same click handler, so it also refuses an empty address, while Escape
        // closes through the cancel button's result.
        AcceptButton = btnOk;
        CancelButton = btnCancel;
    }
}
