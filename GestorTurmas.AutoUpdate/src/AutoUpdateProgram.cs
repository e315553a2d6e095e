/*
 * Applies a downloaded application update described by a job file that is encrypted for the
 * current Windows user, showing progress in a window. ReadJob decrypts the job and checks it: its
 * paths must lie under the local cache, and the installer size, installer hash, backup hash and
 * age must all pass. Run then matches the registered install location, takes a per-directory mutex
 * and waits for the application to close. It then hashes the database files, runs the installer
 * silently, and verifies the databases, product version, a self-check and the reopened window.
 * Outcomes go to last-result.json through Receipt, while static fields carry stage, error and
 * restart state from the worker thread to FailureMessage and the recovery retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class AutoUpdateProgram {
    /// <summary>
    /// Caps the job JSON at 65536 characters and eight levels of nesting before deserializing.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 };
    /// <summary>
    /// Number of database files hashed before installing; it is written into every later receipt.
    /// </summary>
    private static int databasesChecked;
    private static bool databasesPreserved;
    private static bool windowConfirmed;
    /// <summary>
    /// Set once the installer is about to launch, or once another installer is seen running. From
    /// then on CanRecover refuses to relaunch the old executable, and FailureMessage says the
    /// installation may be incomplete.
    /// </summary>
    private static bool installationStarted;
    /// <summary>
    /// Set when the update mutex is already held; Interactive then shows AlreadyRunning instead of
    /// a failure.
    /// </summary>
    private static bool otherUpdater;
    /// <summary>
    /// Restart path, its hash and the parent PID are captured by Run before waiting, so that
    /// recovery relaunches only the same, unchanged executable.
    /// </summary>
    private static string restartCandidate;
    private static string restartHash;
    private static int restartParent;
    /// <summary>
    /// Defaults seen by FailureMessage when a failure happens before any stage is recorded; Receipt
    /// overwrites both.
    /// </summary>
    private static string lastError = "update_rejected";
    private static string lastStage = "validation";

    /// <summary>
    /// Both the jobs and downloads folders and all result files live here.
    /// </summary>
    private static string CacheRoot {
        get { return Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "LancadorNotas", "Atualizacoes"); }
    }
    /// <summary>
    /// Returns lowercase hex SHA-256 without dashes (64 characters), the same form the job's sha256
    /// regex demands, so plain string equality compares hashes.
    /// </summary>
    private static string Hash(string path) {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// Rejects empty, relative and \\-prefixed paths, as well as CR, LF, NUL and double quotes,
    /// then normalizes the path. Banning quotes is what lets Quote wrap a path for a command line
    /// without it breaking out.
    /// </summary>
    private static string Full(string path) {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || path.StartsWith(@"\\") || path.IndexOfAny(new char[] { '\r', '\n', '\0', '"' }) >= 0) throw new InvalidDataException("invalid_path");
        return Path.GetFullPath(path);
    }
    /// <summary>
    /// Appends a separator to the normalized root and compares case-insensitively. For example,
    /// root C:\x\jobs becomes the prefix C:\x\jobs\, so C:\x\jobs2\a fails and the root itself is
    /// not counted as inside.
    /// </summary>
    private static bool Within(string path, string root) {
        return Full(path).StartsWith(Full(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Throws missing_field for an absent key or any non-string value, so numbers are not accepted
    /// here.
    /// </summary>
    private static string Text(Dictionary<string, object> job, string key) {
        object value;
        if (!job.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException("missing_field");
        return (string)value;
    }
    private static Dictionary<string, object> ReadJob(string path) {
        path = Full(path);
        // The encrypted file must sit under the jobs folder and be at most 64 KiB.
        if (!Within(path, Path.Combine(CacheRoot, "jobs")) || new FileInfo(path).Length > 65536) throw new InvalidDataException("invalid_job");
        // CurrentUser scope means only data protected by the same Windows user decrypts. Anything
        // else throws, and the callers turn that into update_rejected.
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        if (plain.Length > 32768) throw new InvalidDataException("invalid_job");
        // The decoder is built to throw on invalid UTF-8 instead of substituting characters.
        Dictionary<string, object> job = Json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(plain));
        // Indexing job["format"] throws if the key is missing; only format 1 is accepted.
        if (job == null || Convert.ToInt32(job["format"]) != 1) throw new InvalidDataException("invalid_job");
        string installer = Full(Text(job, "installer"));
        string appDir = Full(Text(job, "application_dir"));
        string restart = Full(Text(job, "restart_exe"));
        // The installer must be under downloads with the exact lowercase .exe extension. The
        // restart target must be GestorTurmas.exe directly in application_dir and must exist. The
        // version must be three numeric parts, and the hash must be 64 lowercase hex digits.
        if (!Within(installer, Path.Combine(CacheRoot, "downloads")) || Path.GetExtension(installer) != ".exe" || !string.Equals(restart, Path.Combine(appDir, "GestorTurmas.exe"), StringComparison.OrdinalIgnoreCase) || !File.Exists(restart) || !Regex.IsMatch(Text(job, "version"), @"\A\d+\.\d+\.\d+\z") || !Regex.IsMatch(Text(job, "sha256"), @"\A[a-f0-9]{64}\z")) throw new InvalidDataException("invalid_target");
        // parent_pid must deserialize as an int and be at least 1.
        object parent; if (!job.TryGetValue("parent_pid", out parent) || !(parent is int) || (int)parent < 1) throw new InvalidDataException("invalid_parent");
        long bytes = Convert.ToInt64(job["bytes"]);
        // The size must lie between 1 byte and 1 GiB and equal the file length, and the hash must
        // match. Every one of these failures reports installer_hash_mismatch.
        if (bytes < 1 || bytes > 1024L * 1024 * 1024 || !File.Exists(installer) || new FileInfo(installer).Length != bytes || Hash(installer) != Text(job, "sha256")) throw new InvalidDataException("installer_hash_mismatch");
        string backup = Full(Text(job, "backup_path"));
        // The backup may be anywhere under the LancadorNotas folder, but it must exist and hash to
        // backup_sha256.
        if (!Within(backup, Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "LancadorNotas")) || !File.Exists(backup) || Hash(backup) != Text(job, "backup_sha256")) throw new InvalidDataException("backup_hash_mismatch");
        DateTimeOffset created;
        // The job is accepted only if created within the last 24 hours and at most 5 minutes ahead
        // of now. For example, a job created 25 hours ago is rejected as expired_job.
        if (!DateTimeOffset.TryParse(Text(job, "created_at"), out created) || created > DateTimeOffset.UtcNow.AddMinutes(5) || created < DateTimeOffset.UtcNow.AddHours(-24)) throw new InvalidDataException("expired_job");
        return job;
    }
    /// <summary>
    /// First checks the parent PID, where GetProcessById throws ArgumentException if no such
    /// process exists. It then looks for processes named GestorTurmas or GestorTurmas.NativeHost
    /// whose image path matches. A Win32Exception (module unreadable) counts as running, so the
    /// updater keeps waiting rather than installing over a process it cannot inspect.
    /// </summary>
    private static bool ApplicationRunning(string executable, int parent) {
        try {
            using (Process process = Process.GetProcessById(parent)) if (!process.HasExited) return true;
        } catch (ArgumentException) {
        }
        string[] names = new string[] { "GestorTurmas", "GestorTurmas.NativeHost" };
        foreach (string name in names) foreach (Process process in Process.GetProcessesByName(name)) using (process) {
            try { if (!process.HasExited && ExpectedProcess(process.MainModule.FileName, executable)) return true; } catch (System.ComponentModel.Win32Exception) { return true; } catch (InvalidOperationException) { }
        }
        return false;
    }

    /// <summary>
    /// Updates lastStage and lastError before touching disk, so FailureMessage reflects them even
    /// if the write fails. The receipt is written to a uniquely named temp file and then replaces
    /// or becomes last-result.json, so a reader sees either the old or the new complete file.
    /// </summary>
    private static void Receipt(bool ok, string version, string stage, string error) {
        lastStage = stage;
        lastError = error;
        Directory.CreateDirectory(CacheRoot);
        string path = Path.Combine(CacheRoot, "last-result.json");
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, Json.Serialize(new { ok, version, stage, error, checked_at = DateTimeOffset.UtcNow.ToString("o"), databases_checked = databasesChecked, databases_preserved = databasesPreserved, window_confirmed = windowConfirmed }), new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
    /// <summary>
    /// Full rejects quotes, so the wrapped value cannot close the quoting early.
    /// </summary>
    private static string Quote(string value) { return "\"" + Full(value) + "\""; }
    /// <summary>
    /// Collects the two main databases plus each profile's database under Perfis, together with
    /// their -wal and -shm sidecars. Only files that exist are included, and keys compare
    /// case-insensitively.
    /// </summary>
    private static Dictionary<string, string> DatabaseHashes() {
        string local = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "LancadorNotas");
        var paths = new List<string> { Path.Combine(local, "historico.sqlite3"), Path.Combine(local, "gestor-turmas.sqlite3") };
        string profiles = Path.Combine(local, "Perfis");
        if (Directory.Exists(profiles)) foreach (string dir in Directory.GetDirectories(profiles)) paths.Add(Path.Combine(dir, "gestor-turmas.sqlite3"));
        Dictionary<string, string> hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths) foreach (string suffix in new string[] { "", "-wal", "-shm" }) if (File.Exists(path + suffix)) hashes.Add(path + suffix, Hash(path + suffix));
        return hashes;
    }
    private static bool ExpectedProcess(string candidate, string executable) {
        // Besides the main executable, the native host at _internal\platform_host beside it counts
        // as the application.
        string native = Path.Combine(Path.GetDirectoryName(executable), "_internal", "platform_host", "GestorTurmas.NativeHost.exe");
        return string.Equals(candidate, executable, StringComparison.OrdinalIgnoreCase) || string.Equals(candidate, native, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Polls every 200 ms for up to 45 seconds, checking at least once, for a matching process with
    /// a main window. Unlike ApplicationRunning, access errors here are ignored, so an unreadable
    /// process never confirms the window.
    /// </summary>
    private static bool WaitForWindow(string executable) {
        DateTime until = DateTime.UtcNow.AddSeconds(45);
        do {
            var names = new string[] { "GestorTurmas", "GestorTurmas.NativeHost" };
            foreach (string name in names) foreach (Process process in Process.GetProcessesByName(name)) using (process) {
                try { if (!process.HasExited && ExpectedProcess(process.MainModule.FileName, executable) && process.MainWindowHandle != IntPtr.Zero) return true; } catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) { }
            }
            Thread.Sleep(200);
        } while (DateTime.UtcNow < until);
        return false;
    }
    /// <summary>
    /// Recovery is offered only if no installation started, the restart file still hashes as it did
    /// when Run began, and neither the application nor an installer is running. Any exception
    /// yields false.
    /// </summary>
    private static bool CanRecover() {
        try {
            return !installationStarted && restartCandidate != null && File.Exists(restartCandidate) && Hash(restartCandidate) == restartHash && !ApplicationRunning(restartCandidate, restartParent) && !InstallerAlreadyRunning();
        } catch {
            return false;
        }
    }
    /// <summary>
    /// Installer files named like a version, such as 1.4.2.exe, run as a process named 1.4.2. A
    /// match requires the same full path, and access denied counts as running.
    /// </summary>
    private static bool InstallerAlreadyRunning() {
        string downloads = Path.Combine(CacheRoot, "downloads");
        if (!Directory.Exists(downloads)) return false;
        foreach (string installer in Directory.GetFiles(downloads, "*.exe")) {
            string name = Path.GetFileNameWithoutExtension(installer);
            if (!Regex.IsMatch(name, @"\A\d+\.\d+\.\d+\z")) continue;
            foreach (Process process in Process.GetProcessesByName(name)) using (process) {
                try { if (!process.HasExited && string.Equals(process.MainModule.FileName, installer, StringComparison.OrdinalIgnoreCase)) return true; } catch (System.ComponentModel.Win32Exception) { return true; } catch (InvalidOperationException) { }
            }
        }
        return false;
    }
    /// <summary>
    /// Stage checks take precedence over error checks. For example, a failure in the installer
    /// stage with another_installer_running yields the third message, and any other failure after
    /// installationStarted yields the backup notice.
    /// </summary>
    private static string FailureMessage() {
        if (lastStage == "waiting") return "O Gestor ainda não liberou os arquivos. Se houver outra janela aberta, conclua o trabalho e tente atualizar novamente.";
        if (lastStage == "restart") return "A nova versão foi instalada, mas a abertura não foi confirmada. Feche esta janela e use o atalho do Gestor.";
        if (lastError == "another_installer_running") return "Há outra instalação em andamento. Aguarde ela terminar antes de abrir ou atualizar o Gestor.";
        if (lastError == "installer_timeout") return "A instalação está demorando mais que o esperado. Aguarde o instalador terminar antes de abrir o Gestor.";
        if (installationStarted) return "A instalação ou sua conferência não terminou. O backup foi mantido; feche esta janela e procure suporte antes de tentar novamente.";
        return "A conferência de segurança não terminou. Nenhuma instalação foi iniciada. Feche esta janela e tente novamente mais tarde.";
    }
    /// <summary>
    /// Return codes: 0 (done, or another updater holds the lock), 3 (app still open), 4 (installer
    /// timeout), 5 (installer failed), 6 (version mismatch), 7 (self-check failed), 8 (databases
    /// changed), 11 (window not confirmed), 12 (another installer). Thrown exceptions become 10 in
    /// Interactive.
    /// </summary>
    private static int Run(Dictionary<string, object> job, Action<string, string> report) {
        string expected = Text(job, "version");
        string restart = Full(Text(job, "restart_exe"));
        string appDir = Full(Text(job, "application_dir"));
        using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{FE1D5A1D-1A7A-47DB-9096-E64AC251BDF8}_is1")) {
            string location = uninstall == null ? null : uninstall.GetValue("InstallLocation") as string;
            // The registered install location must equal application_dir, ignoring trailing
            // backslashes and case.
            if (location == null || !string.Equals(Full(location).TrimEnd('\\'), appDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("unregistered_installation");
        }
        restartCandidate = restart;
        restartHash = Hash(restart);
        restartParent = Convert.ToInt32(job["parent_pid"]);
        string installer = Full(Text(job, "installer"));
        string identity;
        // Uses the first 24 hex characters of the SHA-256 of the lowercased directory, so each
        // install directory gets its own session-local mutex.
        using (SHA256 sha = SHA256.Create()) identity = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(appDir.ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
        using (Mutex mutex = new Mutex(false, @"Local\GestorTurmas.Update." + identity)) {
            bool locked = false;
            // WaitOne(0) does not block. An abandoned mutex is still granted to this thread, so
            // that case counts as locked.
            try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
            if (!locked) { otherUpdater = true; return 0; }
            try {
                // Marking installationStarted here stops CanRecover from relaunching the app while
                // another installer works.
                if (InstallerAlreadyRunning()) { installationStarted = true; Receipt(false, expected, "installer", "another_installer_running"); return 12; }
                report("waiting", expected);
                lastStage = "waiting";
                DateTime waitUntil = DateTime.UtcNow.AddMinutes(5);
                // Polls every 250 ms; after 5 minutes it gives up with code 3.
                while (ApplicationRunning(restart, restartParent)) {
                    if (DateTime.UtcNow >= waitUntil) { Receipt(false, expected, "waiting", "application_still_open"); return 3; }
                    Thread.Sleep(250);
                }
                lastStage = "validation";
                // Hashes are checked again because the files could have changed during the wait.
                if (Hash(installer) != Text(job, "sha256")) throw new InvalidDataException("installer_hash_mismatch");
                if (Hash(Full(Text(job, "backup_path"))) != Text(job, "backup_sha256")) throw new InvalidDataException("backup_hash_mismatch");
                // Snapshot taken while the application is closed, compared after installation.
                var before = DatabaseHashes(); databasesChecked = before.Count;
                string log = Path.Combine(CacheRoot, "install-" + expected + ".log");
                // Silent current-user install with no message boxes, no reboot and no closing of
                // applications. The target directory and log path are both passed through Quote.
                ProcessStartInfo start = new ProcessStartInfo(installer, "/CURRENTUSER /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /DIR=" + Quote(appDir) + " /LOG=" + Quote(log)) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = appDir };
                // Checked again immediately before launch.
                if (InstallerAlreadyRunning()) { installationStarted = true; Receipt(false, expected, "installer", "another_installer_running"); return 12; }
                report("installing", expected);
                lastStage = "installer";
                // Set before starting, so any later failure blocks relaunching the old executable.
                installationStarted = true;
                // Waits up to 5 minutes; on timeout the installer is left running and the message
                // tells the user to wait.
                int exit; using (Process install = Process.Start(start)) { if (!install.WaitForExit(300000)) { Receipt(false, expected, "installer", "installer_timeout"); return 4; } exit = install.ExitCode; }
                // Exit code 3010 (success, restart required) is accepted alongside 0.
                if (exit != 0 && exit != 3010) { Receipt(false, expected, "installer", "installer_failed_" + exit); return 5; }
                report("verifying", expected);
                lastStage = "verify";
                // Preserved only if the same files exist with identical hashes. For example, a
                // -wal file appearing during the install changes the count and gives code 8.
                var after = DatabaseHashes(); databasesPreserved = before.Count == after.Count;
                foreach (var pair in before) if (!after.ContainsKey(pair.Key) || after[pair.Key] != pair.Value) databasesPreserved = false;
                if (!databasesPreserved) { Receipt(false, expected, "verify", "database_changed_during_install"); return 8; }
                string installed = FileVersionInfo.GetVersionInfo(restart).ProductVersion;
                if (installed != expected) { Receipt(false, expected, "verify", "installed_version_mismatch"); return 6; }
                string body = Path.Combine(CacheRoot, "installed-selfcheck-" + expected + ".json");
                // The new executable must write its self-check to the given path and exit with 0
                // within 60 seconds. On a timeout, short-circuiting skips reading ExitCode.
                using (Process selfcheck = Process.Start(new ProcessStartInfo(restart, "--verificar-portatil " + Quote(body)) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = appDir }))
                    if (!selfcheck.WaitForExit(60000) || selfcheck.ExitCode != 0) { Receipt(false, expected, "verify", "installed_selfcheck_failed"); return 7; }
                report("reopening", expected);
                lastStage = "restart";
                Restart(restart);
                windowConfirmed = WaitForWindow(restart);
                if (!windowConfirmed) { Receipt(false, expected, "restart", "window_not_confirmed"); return 11; }
                Receipt(true, expected, "complete", "");
                report("complete", expected);
                return 0;
            } finally { if (locked) mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Starts without the shell in the executable's own folder and does not wait for it.
    /// </summary>
    private static void Restart(string executable) {
        Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable) });
    }

    /// <summary>
    /// Shows the window in preview mode with a sample version; the error phase shows verifying plus
    /// a sample failure. The timer starts on Shown and calls EndPreview after the requested delay,
    /// and no installer runs.
    /// </summary>
    private static int Preview(string phase, int exitMilliseconds) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (UpdateProgressWindow window = new UpdateProgressWindow(true)) {
            window.SetStage(phase == "error" ? "verifying" : phase, "9.9.9");
            if (phase == "error") window.Fail("Exemplo de aviso: a atualização não terminou. Nenhum instalador foi executado nesta demonstração.", null);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = exitMilliseconds };
            timer.Tick += delegate { timer.Stop(); window.EndPreview(); };
            window.Shown += delegate { timer.Start(); };
            Application.Run(window);
            timer.Dispose();
        }
        return 0;
    }

    /// <summary>
    /// Work runs on a background thread started once the window is shown, and every UI change is
    /// marshalled through window.Post. result stays 10 unless Run returns, and it is read only
    /// after the message loop ends.
    /// </summary>
    private static int Interactive(string path) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        int result = 10;
        string version = "";
        using (UpdateProgressWindow window = new UpdateProgressWindow(false)) {
            window.Shown += delegate {
                Thread background = new Thread(delegate() {
                    try {
                        Dictionary<string, object> preflight = ReadJob(path);
                        version = Text(preflight, "version");
                        window.Post(() => window.SetStage("validating", version));
                        result = Run(preflight, (phase, value) => window.Post(() => window.SetStage(phase, value)));
                    } catch {
                        // Receipt can itself throw on disk errors, which must not escape the
                        // worker thread.
                        try { Receipt(false, version, lastStage, "update_rejected"); } catch { }
                        result = 10;
                    }
                    window.Post(delegate {
                        if (otherUpdater) window.AlreadyRunning();
                        else if (result == 0) window.CloseSoon();
                        else {
                            Action retry = null;
                            // The retry thread checks CanRecover again because state may have
                            // changed before the user clicks.
                            if (CanRecover()) retry = delegate {
                                Thread recovery = new Thread(delegate() {
                                    bool opened = false;
                                    try { if (CanRecover()) { Restart(restartCandidate); opened = WaitForWindow(restartCandidate); } } catch { }
                                    window.Post(delegate { if (opened) window.Recovered(); else window.RecoveryFailed(); });
                                });
                                recovery.IsBackground = true;
                                recovery.Start();
                            };
                            window.Fail(FailureMessage(), retry);
                        }
                    });
                });
                // A background thread does not keep the process alive once the window closes.
                background.IsBackground = true;
                background.Start();
            };
            Application.Run(window);
        }
        return result;
    }

    [STAThread]
    public static int Main(string[] args) {
        string expected = "";
        try {
            // Self-test checks Within, a DPAPI round trip and every window stage, without a job or
            // installer.
            if (args.Length == 1 && args[0] == "--self-test") {
                if (!Within(Path.Combine(CacheRoot, "jobs", "test.dpapi"), Path.Combine(CacheRoot, "jobs"))) return 1;
                byte[] plain = Encoding.UTF8.GetBytes("roundtrip");
                if (Encoding.UTF8.GetString(ProtectedData.Unprotect(ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser), null, DataProtectionScope.CurrentUser)) != "roundtrip") return 1;
                using (UpdateProgressWindow window = new UpdateProgressWindow(true)) { foreach (string value in UpdateProgressWindow.Phases) window.SetStage(value, "9.9.9"); window.SetStage("complete", "9.9.9"); window.Fail("Teste visual sem instalação.", null); }
                return 0;
            }
            int exitMilliseconds;
            if (args.Length == 4 && args[0] == "--preview-progress" && args[2] == "--qa-exit-ms") {
                // The phase must be a known phase, complete or error, and the delay must be 200 to
                // 300000 ms; otherwise the exit code is 2.
                if ((Array.IndexOf(UpdateProgressWindow.Phases, args[1]) < 0 && args[1] != "complete" && args[1] != "error") || !int.TryParse(args[3], out exitMilliseconds) || exitMilliseconds < 200 || exitMilliseconds > 300000) return 2;
                return Preview(args[1], exitMilliseconds);
            }
            if (args.Length != 2 || (args[0] != "--job" && args[0] != "--validate-job")) return 2;
            if (args[0] == "--job") return Interactive(args[1]);
            // --validate-job only runs ReadJob and returns 0 when the job passes.
            Dictionary<string, object> job = ReadJob(args[1]); expected = Text(job, "version"); return 0;
        } catch {
            // Any exception in any mode is recorded as a rejected validation and returns 10.
            Receipt(false, expected, "validation", "update_rejected");
            return 10;
        }
    }
}
