using System;
using System.Drawing;
using System.Windows.Forms;

internal static class NativeHostProgram {
    [STAThread]
    public static int Main(string[] args) {
        if (args.Length != 1) return 2;
        HostConfig config;
        try {
            config = HostConfig.Read(args[0]);
        } catch (Exception error) {
            MessageBox.Show(error.Message, "Gestor de turmas");
            return 10;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Form window = new Form { Text = config.title, ClientSize = new Size(960, 640), StartPosition = FormStartPosition.CenterScreen };
        WebBrowser browser = new WebBrowser { Dock = DockStyle.Fill };
        // Pages may leave the local origin only where SameOrigin allows it.
        browser.Navigating += (s, e) => { if (!config.SameOrigin(e.Url.AbsoluteUri)) e.Cancel = true; };
        window.Controls.Add(browser);
        browser.Navigate(config.Address);
        // Closing the main window disposes it, so the dialog hook is released after it.
        using (new OwnedDialogCenter(window)) Application.Run(window);
        return 0;
    }
}
