/*
 * Tests the update launcher at three levels. The first level starts the built Launcher.exe under
 * mono in --update-once mode against a local PatchServer. It checks the downloaded files, their
 * timestamps, which files are skipped and the exit code when a digest fails. The second level
 * calls UpdateService directly to check which same-size files are hashed, which manifest paths are
 * refused and which download URL is used. The third level checks the defaults LauncherConfig fills
 * in and how it resolves the game root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PelmeTix.Tests
{
    public class UpdateOnceTests
    {
        /// <summary>
        /// Runs Launcher.exe from the test output folder under mono with --update-once and the
        /// given config name. It returns the process exit code, which the tests treat as zero for
        /// success.
        /// </summary>
        private static int RunUpdateOnce(string configName)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" --update-once --config " + configName)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                // Standard error is drained before waiting, so the child cannot block on a full
                // pipe while the test waits for it to exit.
                process.StandardError.ReadToEnd();
                // The test fails if the launcher has not exited within 60000 ms, that is one
                // minute.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        /// <summary>The settings file lies under the launcher's folder and is named relative to it.</summary>
        private static string WriteConfigBesideLauncher(string manifestUrl, string gameRoot)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each test writes its own
            // config file beside the launcher and runs do not overwrite each other's settings.
            string name = "update-once-" + Guid.NewGuid().ToString("N") + ".json";
            File.WriteAllText(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name),
                "{\"manifestUrl\":\"" + manifestUrl + "\",\"gameRoot\":\"" + gameRoot + "\"}");
            return name;
        }

        [Fact]
        public void UpdateOnce_DownloadsWhatIsMissingAndKeepsWhatIsThere()
        {
            string root = TestSupport.NewFolder();
            using (PatchServer server = new PatchServer())
            {
                // Two entries carry explicit timestamps so the test can check that downloaded
                // files take the manifest's write time.
                server.AddFile("readme.txt", "hello", "2021-05-06T07:08:09Z");
                server.AddFile("system/data.ini", "[a]\nb=1\n", "2019-12-31T23:59:58Z");
                server.AddFile("kept.txt", "already here");
                // kept.txt already exists locally with the same content as on the server, so it
                // should count as present and never be fetched.
                File.WriteAllText(Path.Combine(root, "kept.txt"), "already here");

                Assert.Equal(0, RunUpdateOnce(WriteConfigBesideLauncher(server.ManifestUrl, root)));

                Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "readme.txt")));
                Assert.Equal("[a]\nb=1\n", File.ReadAllText(Path.Combine(root, "system", "data.ini")));
                Assert.Equal(new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Path.Combine(root, "readme.txt")));
                Assert.Equal(new DateTime(2019, 12, 31, 23, 59, 58, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Path.Combine(root, "system", "data.ini")));
                // Plain entries are served under /files/, so a request log without this path
                // proves kept.txt was not downloaded.
                Assert.DoesNotContain("/files/kept.txt", server.Requests);
            }
        }

        [Fact]
        public void UpdateOnce_WrongSha256_FailsAndLeavesTheTargetAsItWas()
        {
            string root = TestSupport.NewFolder();
            using (PatchServer server = new PatchServer())
            {
                // The digest the server advertises for this entry is overwritten while the served
                // bytes stay the same, so verification of the download must fail.
                server.AddFile("data.pak", "new content").Sha256 = new string('0', 64);
                File.WriteAllText(Path.Combine(root, "data.pak"), "old");

                Assert.NotEqual(0, RunUpdateOnce(WriteConfigBesideLauncher(server.ManifestUrl, root)));

                Assert.Equal("old", File.ReadAllText(Path.Combine(root, "data.pak")));
                // The temporary .download file must not be left behind after a failed check, and
                // the old data.pak stays untouched.
                Assert.False(File.Exists(Path.Combine(root, "data.pak.download")));
            }
        }
    }

    public class UpdateRuleTests
    {
        private readonly UpdateService service = new UpdateService();

        /// <summary>
        /// Each local file has the same 4-byte size as its server copy but different content, so
        /// only a hashed file is found stale. With (false,false) nothing is hashed and both files
        /// are skipped, giving a SkippedFileCount of 2. With hashSystem, only system/a.ini is
        /// hashed, so 1 file is downloaded and 1 is skipped. With strict, both files are hashed and
        /// downloaded, and 0 are skipped.
        /// </summary>
        [Theory]
        [InlineData(false, false, new string[0])]
        [InlineData(false, true, new[] { "system/a.ini" })]
        [InlineData(true, false, new[] { "system/a.ini", "b.txt" })]
        public async Task SameSizeFile_IsHashedOnlyWhereTheSettingsSay(bool strict, bool hashSystem, string[] expected)
        {
            string root = TestSupport.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "system"));
            File.WriteAllText(Path.Combine(root, "system", "a.ini"), "xxxx");
            File.WriteAllText(Path.Combine(root, "b.txt"), "yyyy");
            using (PatchServer server = new PatchServer())
            {
                server.AddFile("system/a.ini", "AAAA");
                server.AddFile("b.txt", "BBBB");

                UpdatePlan plan = await service.BuildPlanAsync(server.Manifest, root, null, strict, hashSystem, 0, CancellationToken.None);

                Assert.Equal(expected, plan.FilesToDownload.Select(f => f.Path).ToArray());
                Assert.Equal(2 - expected.Length, plan.SkippedFileCount);
            }
        }

        /// <summary>
        /// Relative paths that climb out with .., and absolute drive paths, must make plan building
        /// throw InvalidDataException before any file is touched.
        /// </summary>
        [Theory]
        [InlineData("../outside.txt")]
        [InlineData("sub/../../outside.txt")]
        [InlineData("C:\\Windows\\outside.txt")]
        public async Task ManifestPathOutsideTheRoot_IsRefused(string path)
        {
            PatchManifest manifest = new PatchManifest();
            manifest.Files.Add(new PatchFileEntry { Path = path, Size = 1 });

            await Assert.ThrowsAsync<InvalidDataException>(
                () => service.BuildPlanAsync(manifest, TestSupport.NewFolder(), null, false, false, 0, CancellationToken.None));
        }

        /// <summary>
        /// files/own.txt serves different bytes, so the content check shows that the entry's own
        /// Url was used instead of the base URL.
        /// </summary>
        [Fact]
        public async Task EntryUrl_WinsOverBaseUrl_AndMustBeHttp()
        {
            string root = TestSupport.NewFolder();
            using (PatchServer server = new PatchServer())
            {
                PatchFileEntry entry = server.AddFile("own.txt", "from its own url");
                server.Serve("elsewhere/own.txt", Encoding.UTF8.GetBytes("from its own url"));
                server.Serve("files/own.txt", new byte[] { 1, 2, 3 });
                entry.Url = server.BaseUrl + "elsewhere/own.txt";
                UpdatePlan plan = new UpdatePlan();
                plan.FilesToDownload.Add(entry);

                await service.ApplyUpdatesAsync(server.Manifest, plan, root, 0, 0, null, CancellationToken.None);
                Assert.Equal("from its own url", File.ReadAllText(Path.Combine(root, "own.txt")));

                // The path is changed so the test can check that the rejected ftp entry writes
                // nothing.
                entry.Url = "ftp://127.0.0.1/own.txt";
                entry.Path = "second.txt";
                await Assert.ThrowsAsync<InvalidOperationException>(
                    () => service.ApplyUpdatesAsync(server.Manifest, plan, root, 0, 0, null, CancellationToken.None));
                Assert.False(File.Exists(Path.Combine(root, "second.txt")));
            }
        }
    }

    public class LauncherConfigTests
    {
        [Fact]
        public void Load_GivesDefaultsForWhatTheFileLeavesOut_AndResolvesTheGameRoot()
        {
            string dir = TestSupport.NewFolder();
            // The extra JSON member sets only statusTextX, so every other setting checked below
            // must come from defaults.
            LauncherConfig config = LauncherConfig.Load(TestSupport.WriteConfig(dir, "http://127.0.0.1:1/m.json", "\"statusTextX\":200"), dir);

            Assert.Equal("http://127.0.0.1:1/m.json", config.ManifestUrl);
            Assert.Equal(200, config.StatusTextX);
            Assert.Equal(511, config.StatusTextY);
            Assert.Equal(0.5d, config.MusicVolume);
            Assert.True(config.EnableVideoOverlay && config.MusicEnabled);
            Assert.False(config.StrictLocalHashCheck);
            // With no gameRoot in the file, the root is the "game" folder under the given
            // directory.
            Assert.Equal(Path.Combine(dir, "game"), config.ResolveGameRoot(dir));
            // A config file that does not exist still loads, with default values.
            Assert.Equal(1f, LauncherConfig.Load("missing.json", dir).BannerLeftOpacity);

            // An empty GameRoot resolves to the directory itself, and an absolute path is returned
            // unchanged.
            config.GameRoot = "";
            Assert.Equal(dir, config.ResolveGameRoot(dir));
            config.GameRoot = "/srv/game";
            Assert.Equal("/srv/game", config.ResolveGameRoot(dir));
        }
    }
}
