/*
 * Runs an embedded remote-desktop client for one support session, then puts the user's client
 * configuration back as it was. Main takes a per-user mutex and refuses to start if the client is
 * installed as a service or already running. It extracts the executable to a fresh temp folder,
 * saves the existing config (or records that there was none) and writes a config that points at
 * the fixed server with the embedded key. A marker file records which case applies, so
 * RestoreConfig can undo the change at the end or on a later run if the session was left open.
 * Restore and cleanup wait until no client process remains.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class QuickSupportLauncher
{
    /// <summary>
    /// Used as the rendezvous server, the custom rendezvous server and the relay server in the
    /// generated config.
    /// </summary>
    private const string Server = "remote.support-relay.example";
    private static readonly string StateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TorveTixQuickSupport");
    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RustDesk",
        "config");
    private static readonly string ConfigPath = Path.Combine(ConfigDir, "RustDesk2.toml");
    /// <summary>
    /// Copy of the user's prior config, written only when one existed before this run.
    /// </summary>
    private static readonly string BackupPath = Path.Combine(StateDir, "RustDesk2.toml.original");
    /// <summary>
    /// Holds "EXISTING" or "NEW", which tells RestoreConfig whether to copy the backup back or
    /// delete the generated config.
    /// </summary>
    private static readonly string MarkerPath = Path.Combine(StateDir, "session-state.txt");

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        string runtimeDir = null;
        // Set only after the marker is written, so the catch block restores only when there is
        // something to undo.
        bool configDirty = false;
        Mutex mutex = null;
        bool owner = false;

        try
        {
            mutex = new Mutex(false, @"Local\TorveTixQuickSupportSingleInstance");
            // WaitOne(0) returns at once. A mutex abandoned by a run that crashed still gives
            // ownership through the exception, so it counts as owned.
            try { owner = mutex.WaitOne(0, false); }
            catch (AbandonedMutexException) { owner = true; }
            if (!owner)
            {
                throw new Exception("Um QuickSupport ja esta aberto. Encerre-o antes de iniciar outro.");
            }
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\RustDesk"))
            {
                if (service != null)
                {
                    throw new Exception(
                        "Existe RustDesk instalado como servico. Este QuickSupport nao altera instalacoes permanentes.");
                }
            }
            if (RustDeskRunning())
            {
                throw new Exception("RustDesk ja esta aberto. Feche-o (inclusive na bandeja) antes de usar QuickSupport.");
            }

            Directory.CreateDirectory(StateDir);
            Directory.CreateDirectory(ConfigDir);
            // A leftover marker means an earlier run ended without restoring. Restoring first
            // makes the backup below a copy of the user's real config, not the generated one.
            if (File.Exists(MarkerPath))
            {
                RestoreConfig();
            }

            string key = ReadTextResource("public_key_payload").Trim();
            // The trimmed key must be at least 40 base64 characters plus up to two '=' signs,
            // matched over the whole string. Anything else, including a quote that would end the
            // single-quoted value below, is rejected.
            if (!Regex.IsMatch(key, @"\A[A-Za-z0-9+/]{40,}={0,2}\z"))
            {
                throw new Exception("Chave publica incorporada invalida. Gere o QuickSupport novamente.");
            }

            // The GUID gives each run its own folder, so leftovers from an earlier run are never
            // reused.
            runtimeDir = Path.Combine(Path.GetTempPath(), "TorveTixQS-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(runtimeDir);
            string rustDeskPath = Path.Combine(runtimeDir, "rustdesk.exe");
            ExtractResource("rustdesk_payload", rustDeskPath);

            // The backup and marker are written before the config is overwritten, so any failure
            // after this point leaves a record to restore from.
            if (File.Exists(ConfigPath))
            {
                File.Copy(ConfigPath, BackupPath, true);
                File.WriteAllText(MarkerPath, "EXISTING", Encoding.ASCII);
            }
            else
            {
                File.WriteAllText(MarkerPath, "NEW", Encoding.ASCII);
            }
            configDirty = true;

            string config =
                "rendezvous_server = '" + Server + "'\r\n" +
                "nat_type = 1\r\n" +
                "serial = 0\r\n\r\n" +
                "[options]\r\n" +
                "custom-rendezvous-server = '" + Server + "'\r\n" +
                "relay-server = '" + Server + "'\r\n" +
                "key = '" + key + "'\r\n";
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(ConfigPath, config, new UTF8Encoding(false));

            ProcessStartInfo psi = new ProcessStartInfo(rustDeskPath);
            psi.WorkingDirectory = runtimeDir;
            psi.UseShellExecute = true;
            using (Process process = Process.Start(psi))
            {
                if (process == null)
                {
                    throw new Exception("Falha ao iniciar o RustDesk.");
                }

                bool stayedOpen = false;
                // Polls up to 30 times at 250 ms, about 7.5 seconds, for any process with the
                // client's name, not just the one started here.
                for (int i = 0; i < 30; i++)
                {
                    if (RustDeskRunning()) { stayedOpen = true; break; }
                    Thread.Sleep(250);
                }
                if (!stayedOpen)
                {
                    throw new Exception("O RustDesk nao permaneceu aberto. Verifique o executavel original.");
                }

                MessageBox.Show(
                    "QuickSupport iniciado.\n\nInforme ao tecnico o ID e a senha temporaria.\n\nNo fim, feche o RustDesk, inclusive o icone da bandeja.",
                    "QuickSupport",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // Waits until every matching process has exited. Cancel throws while the client is
                // still running, so the catch block skips the restore and the marker and backup
                // stay for the next run's startup restore.
                while (RustDeskRunning())
                {
                    DialogResult choice = MessageBox.Show(
                        "O RustDesk ainda esta aberto.\nFeche a janela e o icone da bandeja para restaurar a configuracao anterior.\n\nTentar novamente?",
                        "Encerrar atendimento",
                        MessageBoxButtons.RetryCancel,
                        MessageBoxIcon.Warning);
                    if (choice == DialogResult.Cancel)
                    {
                        throw new Exception(
                            "RustDesk ainda aberto. A configuracao sera recuperada na proxima execucao, depois de fechar o programa.");
                    }
                    Thread.Sleep(300);
                }
            }

            RestoreConfig();
            configDirty = false;
            MessageBox.Show(
                "Atendimento encerrado.\nConfiguracao anterior restaurada.",
                "QuickSupport",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Restores only if the config was changed and the client is gone. A failed restore is
            // reported separately and keeps the marker so the next run can retry.
            if (configDirty && !RustDeskRunning())
            {
                try { RestoreConfig(); configDirty = false; }
                catch (Exception restoreEx)
                {
                    MessageBox.Show(
                        "Falha ao restaurar a configuracao anterior: " + restoreEx.Message,
                        "QuickSupport",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            MessageBox.Show(
                ex.Message,
                "QuickSupport - Aviso",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            // The extracted executable cannot be removed while the client runs, so the folder is
            // kept then. Deletion errors are ignored, so the folder may remain.
            if (runtimeDir != null && !RustDeskRunning())
            {
                try { Directory.Delete(runtimeDir, true); }
                catch { }
            }
            if (mutex != null)
            {
                // ReleaseMutex throws if the mutex is not owned, so it is called only when
                // ownership was gained.
                if (owner) mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }
    }

    private static bool RustDeskRunning()
    {
        // Matches by name across the machine, so any other copy of the client also counts. Each
        // handle is disposed because only the count is needed.
        Process[] processes = Process.GetProcessesByName("rustdesk");
        bool running = processes.Length > 0;
        foreach (Process p in processes) { p.Dispose(); }
        return running;
    }

    private static void RestoreConfig()
    {
        // With no marker there is nothing to undo. This makes repeat calls harmless, since the
        // method runs both at startup and at the end.
        if (!File.Exists(MarkerPath))
        {
            return;
        }
        string mode = File.ReadAllText(MarkerPath).Trim();
        if (mode == "EXISTING")
        {
            if (!File.Exists(BackupPath))
            {
                // Throws before the marker is deleted, so the recorded state survives for another
                // attempt.
                throw new Exception("Backup da configuracao anterior nao encontrado. Nada foi apagado.");
            }
            File.Copy(BackupPath, ConfigPath, true);
            File.Delete(BackupPath);
        }
        else if (mode == "NEW")
        {
            if (File.Exists(ConfigPath))
            {
                File.Delete(ConfigPath);
            }
        }
        else
        {
            // Any unexpected marker content stops the restore without touching the config.
            throw new Exception("Estado de recuperacao desconhecido. Nada foi apagado.");
        }
        // The marker is deleted last, so a failure in any earlier step keeps it for a retry.
        File.Delete(MarkerPath);
    }

    private static string ReadTextResource(string resourceName)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
        {
            // GetManifestResourceStream returns null when no resource has that name.
            if (stream == null) throw new Exception("Chave publica nao incorporada ao executavel.");
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }

    private static void ExtractResource(string resourceName, string destination)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
        {
            if (stream == null) throw new Exception("RustDesk original nao incorporado.");
            // File.Create overwrites any existing file at the destination.
            using (FileStream file = File.Create(destination))
            {
                stream.CopyTo(file);
            }
        }
    }
}
