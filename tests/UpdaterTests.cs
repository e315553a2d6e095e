using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class UpdaterTests {
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    // A fresh LOCALAPPDATA for each test, as Windows gives each user their own.
    private readonly string local = Path.Combine(Path.GetTempPath(), "gestor-" + Guid.NewGuid().ToString("N"));
    private string Updates { get { return Path.Combine(local, "LancadorNotas", "Atualizacoes"); } }
    private string ResultPath { get { return Path.Combine(Updates, "last-result.json"); } }

    internal static Process Start(string exe, string localAppData, params string[] args) {
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
        if (localAppData != null) start.EnvironmentVariables["LOCALAPPDATA"] = localAppData;
        return Process.Start(start);
    }

    private int Run(params string[] args) {
        using (Process process = Start("GestorTurmas.AutoUpdate.exe", local, args)) {
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    private static string Hash(string path) {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
    }

    private Dictionary<string, object> Result() {
        return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(ResultPath));
    }

    // A job that ReadJob accepts; the stand-in Gestor serves as installer and as application.
    private Dictionary<string, object> Job(string version) {
        string installer = Path.Combine(Updates, "downloads", version + ".exe"), app = Path.Combine(local, "app"), backup = Path.Combine(local, "LancadorNotas", "backup.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(installer));
        Directory.CreateDirectory(app);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GestorTurmas.exe"), installer);
        File.Copy(installer, Path.Combine(app, "GestorTurmas.exe"));
        File.WriteAllText(backup, "backup");
        return new Dictionary<string, object> {
            { "format", 1 }, { "installer", installer }, { "bytes", new FileInfo(installer).Length }, { "sha256", Hash(installer) },
            { "application_dir", app }, { "restart_exe", Path.Combine(app, "GestorTurmas.exe") }, { "version", version },
            { "parent_pid", Process.GetCurrentProcess().Id }, { "backup_path", backup }, { "backup_sha256", Hash(backup) },
            { "created_at", DateTimeOffset.UtcNow.ToString("o") }
        };
    }

    private string Protect(Dictionary<string, object> job, string folder) {
        string path = Path.Combine(Updates, folder, "job.dpapi");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(job)), null, DataProtectionScope.CurrentUser));
        return path;
    }

    [Fact]
    public void SelfTestPasses() {
        Assert.Equal(0, Run("--self-test"));
    }

    [Fact]
    public void PreviewClosesItselfAndBadArgumentsExitTwo() {
        Assert.Equal(2, Run("--preview-progress", "downloading", "--qa-exit-ms", "1000"));
        Assert.Equal(2, Run("--preview-progress", "installing", "--qa-exit-ms", "199"));
        Assert.Equal(2, Run("--job"));
        Assert.Equal(0, Run("--preview-progress", "error", "--qa-exit-ms", "500"));
    }

    [Fact]
    public void ValidJobIsAccepted() {
        Assert.Equal(0, Run("--validate-job", Protect(Job("2.0.0"), "jobs")));
    }

    [Theory]
    [InlineData("installer_hash")]
    [InlineData("expired")]
    [InlineData("sibling_of_jobs")]
    [InlineData("other_restart_target")]
    [InlineData("quoted_parent")]
    public void BrokenJobIsRejected(string fault) {
        Dictionary<string, object> job = Job("2.0.0");
        if (fault == "installer_hash") job["sha256"] = new string('0', 64);
        if (fault == "expired") job["created_at"] = DateTimeOffset.UtcNow.AddHours(-25).ToString("o");
        if (fault == "other_restart_target") job["restart_exe"] = Path.Combine(local, "app", "backup.exe");
        if (fault == "quoted_parent") job["parent_pid"] = job["parent_pid"].ToString();
        Assert.Equal(10, Run("--validate-job", Protect(job, fault == "sibling_of_jobs" ? "jobs2" : "jobs")));
        Dictionary<string, object> result = Result();
        Assert.Equal(new object[] { false, "validation", "update_rejected" }, new object[] { result["ok"], result["stage"], result["error"] });
    }

    [Fact]
    public void JobInstallsKeepsDatabasesAndChecksTheVersion() {
        Dictionary<string, object> job = Job("2.0.0");
        // Installed once by the stand-in, which keeps the Uninstall key's InstallLocation.
        using (Process install = Start("GestorTurmas.exe", local, "/DIR=" + job["application_dir"])) install.WaitForExit();
        using (Process ended = Start("GestorTurmas.exe", local, "--fim")) { ended.WaitForExit(); job["parent_pid"] = ended.Id; }
        File.WriteAllText(Path.Combine(local, "LancadorNotas", "historico.sqlite3"), "turmas");
        using (Process updater = Start("GestorTurmas.AutoUpdate.exe", local, "--job", Protect(job, "jobs"))) {
            for (int i = 0; i < 900 && !File.Exists(ResultPath) && !updater.HasExited; i++) Thread.Sleep(100);
            if (!updater.HasExited) updater.Kill();
        }
        Dictionary<string, object> receipt = Result();
        Assert.Equal(new object[] { "verify", "installed_version_mismatch", 1, true }, new object[] { receipt["stage"], receipt["error"], receipt["databases_checked"], receipt["databases_preserved"] });
        Assert.True(File.Exists(Path.Combine(Updates, "install-2.0.0.log")));
    }
}
