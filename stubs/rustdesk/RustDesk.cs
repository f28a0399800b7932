// Stand-in for the RustDesk client: it only shows the RustDesk2.toml that the launcher wrote and
// stays open, seen as a process named rustdesk, until its window is closed.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal static class RustDesk
{
    [STAThread]
    private static void Main()
    {
        string exePath = Assembly.GetExecutingAssembly().Location;
        string runtimeCopy = Path.Combine(Path.GetDirectoryName(exePath), "rustdesk");
        // Under Mono a process is named after its runtime binary, so the first start copies the
        // runtime beside this file as "rustdesk" and starts itself again through that copy.
        if (File.Exists("/proc/self/exe") && !File.Exists(runtimeCopy))
        {
            File.Copy("/proc/self/exe", runtimeCopy);
            ProcessStartInfo psi = new ProcessStartInfo(runtimeCopy, "\"" + exePath + "\"");
            psi.UseShellExecute = false;
            Process.Start(psi).Dispose();
            return;
        }

        string configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RustDesk",
            "config",
            "RustDesk2.toml");
        Form form = new Form();
        form.Text = "RustDesk";
        TextBox config = new TextBox();
        config.Multiline = true;
        config.ReadOnly = true;
        config.Dock = DockStyle.Fill;
        config.Text = File.Exists(configPath) ? File.ReadAllText(configPath) : "";
        Button close = new Button();
        close.Text = "Fechar";
        close.Dock = DockStyle.Top;
        close.Click += delegate { form.Close(); };
        form.Controls.Add(config);
        form.Controls.Add(close);
        Application.Run(form);
    }
}
