/*
 * Shows the login dialog and, only on OK, runs the main window with its user, server and cookie.
 */
using ClientApp;

internal static class ClientEntry
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        using var login = new LoginForm();
        if (login.ShowDialog() != DialogResult.OK) return;
        Application.Run(new ClientMainForm(login.LoggedInUser, login.ServerBase, login.SessionCookie));
    }
}
