/*
 * Entry point. It sets up WinForms rendering, click sounds, network trust and saved state, then
 * alternates between the login dialog and the main window until a session ends without a logout
 * request. An exception escaping startup is logged and shown with its stack trace.
 */
using System;
using System.Windows.Forms;

namespace DalriBex.Catering

{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            try
            {
                Run();
            }
            catch (Exception ex)
            {
                // Logging is wrapped so that a failure to log cannot stop the message box from
                // showing.
                try { AppState.Log("main " + ex); } catch { }
                MessageBox.Show(ex.Message + "\r\n\r\n" + ex.StackTrace,
                    "DalriBex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void Run()
        {
            // These calls must come before any window is created, so they run first.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            PosSounds.Init();
            PosSounds.HookUiClicks();
            // Before any HTTPS call.
            NetTrust.Enable();
            AppState.Load();

            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                AppState.Log("fatal " + e.ExceptionObject);
            Application.ThreadException += (sender, e) =>
            {
                AppState.Log("ui " + e.Exception);
                MessageBox.Show(e.Exception.Message, "DalriBex",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // Log out returns here for a new login; closing the login exits.
            do
            {
                // A size or language changed in Settings applies from this sign-in on.
                Lang.Use(AppState.Device.Language);
                AppState.UiScale = AppState.Device.UiScale;
                // Cleared on every pass, so only a logout during the coming MainForm run repeats
                // the loop.
                AppState.LogoutRequested = false;
                using (var login = new LoginForm())
                {
                    // Cancelling or closing the login returns from Run and ends the program.
                    if (login.ShowDialog() != DialogResult.OK) return;
                }
                Application.Run(new MainForm());
            } while (AppState.LogoutRequested);
        }
    }
}
