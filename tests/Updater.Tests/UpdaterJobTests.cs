using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp;
using UpdateServer;
using Updater_LanneRen;
using Updater_LanneRen.Properties;
using Xunit;

namespace Updater.Tests
{
    // The updater's jobs as MainWindow joins them, against stubs/UpdateServer on 127.0.0.1.
    // One class: the tests share UpdaterApi's setting and UpdateApply's crash hook.
    public sealed class UpdaterJobTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
        private ReleaseServer _server;

        public UpdaterJobTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            _server?.Dispose();
            Settings.Default["UpdateApiBase"] = "";
            UpdateApply.SimulateCrashAfterSwaps = -1;
            try { Directory.Delete(_root, true); } catch { }
        }

        // A release folder: lanneren.exe carrying the file version, plus "path=content" files.
        private string Release(string name, string version, params string[] files)
        {
            string dir = Path.Combine(_root, name);
            Directory.CreateDirectory(dir);
            CompilerResults r = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(dir, "lanneren.exe") },
                "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")] class P { static void Main() { } }");
            Assert.False(r.Errors.HasErrors);
            foreach (string f in files)
            {
                string path = Path.Combine(dir, f.Substring(0, f.IndexOf('=')));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, f.Substring(f.IndexOf('=') + 1));
            }
            return dir;
        }

        private string Install(string release)
        {
            string dir = Path.Combine(_root, "install");
            foreach (string f in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dir, f.Substring(release.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            return dir;
        }

        private void Serve(string release, params string[] earlier)
        {
            _server = new ReleaseServer(release, earlier);
            Settings.Default["UpdateApiBase"] = _server.BaseUrl;
        }

        private static string LocalVersion(string installDir)
        {
            return FileVersionInfo.GetVersionInfo(Path.Combine(installDir, "lanneren.exe")).FileVersion;
        }

        // Download to update.zip and extract to update/, as MainWindow does; the zip hash is checked when given.
        private static async Task<string> Fetch(string url, string installDir, string sha256 = null)
        {
            string zip = Path.Combine(installDir, "update.zip");
            string dir = Path.Combine(installDir, "update");
            await ParallelHttpDownload.DownloadAsync(url, zip, null, null, null, CancellationToken.None);
            if (sha256 != null)
            {
                Assert.Equal(sha256, UpdateApply.Sha256File(zip));
            }
            ZipFile.ExtractToDirectory(zip, dir);
            File.Delete(zip);
            return dir;
        }

        private static PlannedFile[] Planned(UpdatePlanDto plan)
        {
            return plan.Files.Select(f => new PlannedFile { Path = f.Path, Sha256 = f.Sha256 }).ToArray();
        }

        [Fact]
        public void VersionCheck_ServerVersionEqualsInstalledExe_SoTheAppStarts()
        {
            string release = Release("r1", "2.4.1.0", "a.dll=a");
            string install = Install(release);
            Serve(release);

            string api = UpdaterApi.AppVersion();

            Assert.Equal("2.4.1.0", api);
            Assert.Equal(LocalVersion(install), api);
            Assert.True(UpdateGate.UseNewPlan(api));
        }

        [Fact]
        public async Task DeltaUpdate_PlanDownloadHashAndJournalledApply()
        {
            string v0 = Release("v0", "2.4.0.0", "a.dll=old a", "keep.dll=same", "gone.txt=removed later");
            string v1 = Release("v1", "2.4.1.0", "a.dll=new a", "keep.dll=same", "sub/new.dll=added");
            string install = Install(v0);
            Serve(v1, v0);

            UpdatePlanDto plan = UpdatePlanDto.TryParse(UpdaterApi.UpdatePlan(LocalVersion(install)));
            Assert.True(plan.IsDelta);
            Assert.Equal(UpdateApply.Sha256File(Path.Combine(install, "lanneren.exe")), plan.FromExeSha256);
            Assert.DoesNotContain(plan.Files, f => f.Path == "keep.dll");
            string stage = await Fetch(plan.Url, install, plan.Sha256);

            Assert.Equal("", UpdateApply.Apply(install, stage, Planned(plan), plan.Removed.ToArray()));

            Assert.Equal("new a", File.ReadAllText(Path.Combine(install, "a.dll")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(install, "sub", "new.dll")));
            Assert.False(File.Exists(Path.Combine(install, "gone.txt")));
            Assert.False(Directory.Exists(Path.Combine(install, UpdateApply.TxnDirName)));
            Assert.Equal(UpdaterApi.AppVersion(), LocalVersion(install));
        }

        [Fact]
        public async Task FullZipRollback_RangedDownloadAndCopyPackage_KeepsTheRunningUpdater()
        {
            string server = Release("server", "2.4.1.0", "a.dll=server a", "Updater_LanneRen.exe=packaged updater");
            byte[] big = new byte[5 * 1024 * 1024];
            new Random(7).NextBytes(big);
            File.WriteAllBytes(Path.Combine(server, "pack.bin"), big);
            string install = Install(Release("newer", "2.5.0.0", "a.dll=newer a", "Updater_LanneRen.exe=running updater"));
            Serve(server);

            Assert.False(UpdatePlanDto.TryParse(UpdaterApi.UpdatePlan(LocalVersion(install))).IsDelta);
            string stage = await Fetch(UpdaterApi.UpdateZipUrl(), install);

            Assert.Equal("", UpdateApply.CopyPackage(stage, install));

            Assert.Equal(UpdaterApi.AppVersion(), LocalVersion(install));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(install, "pack.bin")));
            Assert.Equal("running updater", File.ReadAllText(Path.Combine(install, "Updater_LanneRen.exe")));
        }

        [Fact]
        public async Task VerifyFiles_RepairsOnlyTheFilesThatDiffer()
        {
            string release = Release("r1", "2.4.1.0", "a.dll=a", "b.dll=b", "sub/c.dll=c");
            string install = Install(release);
            Serve(release);
            File.WriteAllText(Path.Combine(install, "a.dll"), "damaged");
            File.Delete(Path.Combine(install, "sub", "c.dll"));
            DateTime untouched = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(Path.Combine(install, "b.dll"), untouched);

            UpdatePlanDto manifest = UpdatePlanDto.TryParse(UpdaterApi.UpdateManifest());
            PlannedFile[] bad = UpdateApply.Mismatched(install, Planned(manifest));
            Assert.Equal(new[] { "a.dll", "sub/c.dll" }, bad.Select(f => f.Path).OrderBy(p => p));
            string stage = await Fetch(manifest.Url, install);

            Assert.Equal("", UpdateApply.Apply(install, stage, bad, new string[0], false));

            Assert.Empty(UpdateApply.Mismatched(install, Planned(manifest)));
            Assert.Equal(untouched, File.GetLastWriteTimeUtc(Path.Combine(install, "b.dll")));
        }

        [Fact]
        public async Task Retry_CancelledDownloadThenFreshDownloadCompletes()
        {
            string release = Release("r1", "2.4.1.0");
            byte[] big = new byte[5 * 1024 * 1024];
            new Random(3).NextBytes(big);
            File.WriteAllBytes(Path.Combine(release, "pack.bin"), big);
            Serve(release);
            string url = UpdaterApi.UpdateZipUrl();
            string zip = Path.Combine(_root, "update.zip");

            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ParallelHttpDownload.DownloadAsync(
                    url, zip, null, (bytes, total, mbps, streams) => cts.Cancel(), null, cts.Token));
            }
            await ParallelHttpDownload.DownloadAsync(url, zip, null, null, null, CancellationToken.None);

            UpdatePlanDto manifest = UpdatePlanDto.TryParse(UpdaterApi.UpdateManifest());
            Assert.Equal(manifest.Sha256, UpdateApply.Sha256File(zip));
        }

        [Fact]
        public async Task Download_LeftoverPartOfAnEarlierRun_IsNotJoinedIntoTheFile()
        {
            string release = Release("r1", "2.4.1.0");
            byte[] big = new byte[5 * 1024 * 1024];
            new Random(5).NextBytes(big);
            File.WriteAllBytes(Path.Combine(release, "pack.bin"), big);
            Serve(release);
            string zip = Path.Combine(_root, "update.zip");
            // An earlier, interrupted run with another stream count left its second part behind.
            File.WriteAllBytes(zip + ".part1", new byte[64 * 1024]);

            await ParallelHttpDownload.DownloadAsync(UpdaterApi.UpdateZipUrl(), zip, null, null, null, CancellationToken.None);

            Assert.Equal(UpdatePlanDto.TryParse(UpdaterApi.UpdateManifest()).Sha256, UpdateApply.Sha256File(zip));
        }

        [Fact]
        public void Recover_RollsBackACrashBetweenSwaps()
        {
            string install = Release("install", "2.4.0.0", "a.dll=old a", "b.dll=old b");
            string stage = Release("stage", "2.4.1.0", "a.dll=new a", "b.dll=new b", "c.dll=new c");
            PlannedFile[] files = Directory.GetFiles(stage).Select(f => new PlannedFile
            {
                Path = Path.GetFileName(f),
                Sha256 = UpdateApply.Sha256File(f)
            }).ToArray();
            UpdateApply.SimulateCrashAfterSwaps = 2;

            Assert.Equal("simulated crash", UpdateApply.Apply(install, stage, files, new string[0]));
            UpdateApply.SimulateCrashAfterSwaps = -1;
            Assert.True(Directory.Exists(Path.Combine(install, UpdateApply.TxnDirName)));

            Assert.Equal("", UpdateApply.Recover(install));

            Assert.Equal("old a", File.ReadAllText(Path.Combine(install, "a.dll")));
            Assert.Equal("old b", File.ReadAllText(Path.Combine(install, "b.dll")));
            Assert.False(File.Exists(Path.Combine(install, "c.dll")));
            Assert.Equal("2.4.0.0", LocalVersion(install));
            Assert.False(Directory.Exists(Path.Combine(install, UpdateApply.TxnDirName)));
        }

        [Fact]
        public void LockBreaker_StopsOnlyNonCriticalProcessesRunFromTheInstall()
        {
            string install = Release("install", "2.4.1.0");
            string image = Path.Combine(install, "tools", "editor.exe");

            Assert.True(LockBreaker.IsOurs(new FileLocker { Pid = 99999, ImagePath = image }, install));
            Assert.False(LockBreaker.IsOurs(new FileLocker { Pid = 99999, ImagePath = image, Critical = true }, install));
            Assert.False(LockBreaker.IsOurs(new FileLocker { Pid = 99999, ImagePath = Path.Combine(install, "Updater_LanneRen.exe") }, install));
            Assert.False(LockBreaker.IsOurs(new FileLocker { Pid = 99999, ImagePath = Path.Combine(_root, "other.exe") }, install));
            Assert.False(LockBreaker.IsOurs(new FileLocker { Pid = 99999, ImagePath = image }, _root));
        }

        [Fact]
        public void Apply_RefusesAStagedFileWhoseHashDiffers()
        {
            string install = Release("install", "2.4.0.0", "a.dll=old a");
            string stage = Release("stage", "2.4.1.0", "a.dll=tampered");
            PlannedFile[] files =
            {
                new PlannedFile { Path = "lanneren.exe", Sha256 = UpdateApply.Sha256File(Path.Combine(stage, "lanneren.exe")) },
                new PlannedFile { Path = "a.dll", Sha256 = new string('0', 64) }
            };

            Assert.Equal("staged hash mismatch", UpdateApply.Apply(install, stage, files, new string[0]));

            Assert.Equal("old a", File.ReadAllText(Path.Combine(install, "a.dll")));
            Assert.Equal("2.4.0.0", LocalVersion(install));
        }

        [Fact]
        public void Apply_RefusesPathsThatClimbOutOfTheInstall()
        {
            string install = Release("install", "2.4.0.0");
            string stage = Release("stage", "2.4.1.0", "evil.dll=x");
            string hash = UpdateApply.Sha256File(Path.Combine(stage, "evil.dll"));

            Assert.Equal("bad path", UpdateApply.Apply(install, stage,
                new[] { new PlannedFile { Path = "../evil.dll", Sha256 = hash } }, new string[0], false));
            Assert.Equal("bad remove path", UpdateApply.Apply(install, stage, new PlannedFile[0], new[] { "..\\install2\\x" }, false));
            Assert.Empty(UpdateApply.Mismatched(install, new[] { new PlannedFile { Path = "../evil.dll", Sha256 = hash } }));

            Assert.False(File.Exists(Path.Combine(_root, "evil.dll")));
        }

        [Fact]
        public void UnreachableServer_EveryActionAnswersError()
        {
            System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Settings.Default["UpdateApiBase"] = "http://127.0.0.1:" + port + "/";

            Assert.Equal("Error", UpdaterApi.AppVersion());
            Assert.Null(UpdatePlanDto.TryParse(UpdaterApi.UpdatePlan("2.4.0.0")));
            Assert.Equal("Error", UpdaterApi.UpdateZipUrl());
        }
    }
}
