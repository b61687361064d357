/*
 * Drives the real MainForm through its buttons and private members to check downloads, canceling,
 * starting the game, refusals, error masking, closing, skinning, banners, music and the video
 * overlay. Each test runs its body through TestSupport.OnUiThread and opens a form from a fresh
 * temp folder and settings file. Where files must be fetched, a PatchServer serves a manifest on
 * the loopback interface. Long checks are awaited with PumpUntil, which keeps the message loop
 * turning so the check's continuations can run. Most asserts read private state such as running,
 * canStartGame and statusText by reflection, and every form is closed at the end.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PelmeTix.Tests
{
    public class MainFormJobTests
    {
        /// <summary>
        /// Writes bin/run.sh under the game root, makes it executable and lists the same content in
        /// the manifest, so the local file already matches its manifest entry. The script writes
        /// its working folder and its arguments, joined by |, to started.txt in the folder it runs
        /// from.
        /// </summary>
        private static void AddGameScript(PatchServer server, string gameRoot)
        {
            const string script = "#!/bin/sh\necho \"$(pwd)|$*\" > started.txt\n";
            string path = Path.Combine(gameRoot, "bin", "run.sh");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, script);
            Process.Start("chmod", "+x " + path).WaitForExit();
            server.AddFile("bin/run.sh", script);
        }

        [Fact]
        public void Check_DownloadsTheFilesAndMakesStartUsable()
        {
            TestSupport.OnUiThread(() =>
            {
                string dir = TestSupport.NewFolder();
                using (PatchServer server = new PatchServer())
                {
                    server.AddFile("system/game.ini", "x=1");
                    MainForm form = TestSupport.OpenForm(dir, server.ManifestUrl);
                    // Before any check has run, Start is not usable.
                    Assert.False(TestSupport.StartUsable(form));

                    TestSupport.Click(form, "checkFilesButton");
                    // running goes false when the check ends, whichever way it ends.
                    TestSupport.PumpUntil(() => !TestSupport.Get<bool>(form, "running"));

                    Assert.Equal("All files updated.", TestSupport.Status(form));
                    // The file lands under the game subfolder because WriteConfig sets gameRoot to
                    // game.
                    Assert.Equal("x=1", File.ReadAllText(Path.Combine(dir, "game", "system", "game.ini")));
                    Assert.True(TestSupport.StartUsable(form));
                    form.Close();
                }
            });
        }

        [Fact]
        public void Cancel_StopsASlowCheckAndLeavesStartOff()
        {
            TestSupport.OnUiThread(() =>
            {
                string dir = TestSupport.NewFolder();
                using (PatchServer server = new PatchServer())
                {
                    server.AddFile("a.txt", "a");
                    server.AddFile("b.txt", "b");
                    // A 30-second download delay keeps b.txt from arriving before Cancel is
                    // clicked.
                    MainForm form = TestSupport.OpenForm(dir, server.ManifestUrl, "\"downloadDelayMs\":30000");

                    TestSupport.Click(form, "checkFilesButton");
                    TestSupport.PumpUntil(() => File.Exists(Path.Combine(dir, "game", "a.txt")));
                    TestSupport.Click(form, "cancelButton");
                    // The 5-second limit, far below the 30-second delay, shows that Cancel cuts
                    // the wait short instead of letting it run out.
                    TestSupport.PumpUntil(() => !TestSupport.Get<bool>(form, "running"), 5000);

                    Assert.Equal("Update canceled.", TestSupport.Status(form));
                    Assert.False(File.Exists(Path.Combine(dir, "game", "b.txt")));
                    Assert.False(TestSupport.StartUsable(form));
                    form.Close();
                }
            });
        }

        [Theory]
        [InlineData("bin/run.sh", "")]
        [InlineData("../outside/run.sh", "bin/run.sh")]
        public void Start_RunsTheGameInItsFolderWithTheManifestArguments(string launchExe, string configGameExe)
        {
            TestSupport.OnUiThread(() =>
            {
                string dir = TestSupport.NewFolder();
                string gameRoot = Path.Combine(dir, "game");
                using (PatchServer server = new PatchServer())
                {
                    AddGameScript(server, gameRoot);
                    server.Manifest.LaunchExe = launchExe;
                    server.Manifest.LaunchArgs = "-lang en";
                    MainForm form = TestSupport.OpenForm(dir, server.ManifestUrl, "\"gameExe\":\"" + configGameExe + "\"");
                    TestSupport.Click(form, "checkFilesButton");
                    // Start becomes usable only after a check succeeds.
                    TestSupport.PumpUntil(() => TestSupport.StartUsable(form));

                    TestSupport.Click(form, "startButton");

                    string started = Path.Combine(gameRoot, "bin", "started.txt");
                    // The echo ends with a newline, so waiting for one avoids reading a
                    // half-written file.
                    TestSupport.PumpUntil(() => File.Exists(started) && File.ReadAllText(started).Contains("\n"));
                    // Expected: the working folder is the executable's own folder, gameRoot/bin,
                    // and the arguments are the manifest's -lang en.
                    Assert.Equal(Path.Combine(gameRoot, "bin") + "|-lang en", File.ReadAllText(started).Trim());
                    form.Close();
                }
            });
        }

        [Fact]
        public void Check_IsRefusedWhileTheGameRuns()
        {
            TestSupport.OnUiThread(() =>
            {
                string dir = TestSupport.NewFolder();
                string fakeGame = Path.Combine(dir, "fakegame");
                // A copy of sleep named fakegame runs for 30 seconds as the game. The setting
                // names fakegame.exe, so the form is expected to match the running process by name
                // without the extension.
                File.Copy("/bin/sleep", fakeGame);
                Process.Start("chmod", "+x " + fakeGame).WaitForExit();
                using (Process game = Process.Start(fakeGame, "30"))
                using (PatchServer server = new PatchServer())
                {
                    server.AddFile("a.txt", "a");
                    MainForm form = TestSupport.OpenForm(dir, server.ManifestUrl, "\"gameExe\":\"fakegame.exe\"");

                    TestSupport.Click(form, "checkFilesButton");
                    TestSupport.PumpUntil(() => !TestSupport.Get<bool>(form, "running"));

                    Assert.StartsWith("Logout ", TestSupport.Status(form));
                    // The refusal comes before any network request: the manifest is never fetched
                    // and no file is written.
                    Assert.DoesNotContain("/manifest.json", server.Requests);
                    Assert.False(File.Exists(Path.Combine(dir, "game", "a.txt")));
                    game.Kill();
                    form.Close();
                }
            });
        }

        [Fact]
        public void Check_IsRefusedWhenTheGameRootIsNotWritable()
        {
            TestSupport.OnUiThread(() =>
            {
                // /proc exists but cannot be written, which must give the administrator-mode
                // message and leave Start off.
                MainForm form = TestSupport.OpenForm(TestSupport.NewFolder(), "http://127.0.0.1:9/manifest.json", "\"gameRoot\":\"/proc\"");

                TestSupport.Click(form, "checkFilesButton");
                TestSupport.PumpUntil(() => !TestSupport.Get<bool>(form, "running"));

                Assert.Equal("Open with administrator mode.", TestSupport.Status(form));
                Assert.False(TestSupport.StartUsable(form));
                form.Close();

                // /proc/game cannot even be created, which instead gives an Error: status and
                // leaves the Check button usable for another try.
                MainForm uncreatable = TestSupport.OpenForm(TestSupport.NewFolder(), "http://127.0.0.1:9/manifest.json", "\"gameRoot\":\"/proc/game\"");
                TestSupport.Click(uncreatable, "checkFilesButton");
                TestSupport.PumpUntil(() => !TestSupport.Get<bool>(uncreatable, "running"));

                Assert.StartsWith("Error: ", TestSupport.Status(uncreatable));
                Assert.True(TestSupport.Get<bool>(uncreatable, "canCheckFiles"));
                uncreatable.Close();
            });
        }

        [Theory]
        [InlineData("http://127.0.0.1:9/secret-path/manifest.json")]
        [InlineData("http://127.0.0.1:99999/secret-path/manifest.json")]
        public void Check_WithAnUnreachableManifest_ShowsAMaskedErrorAndLogsIt(string manifestUrl)
        {
            TestSupport.OnUiThread(() =>
            {
                string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");
                // Only the text added after this length is examined, so entries left in the shared
                // log by earlier runs cannot satisfy or break the asserts.
                long logLength = File.Exists(log) ? new FileInfo(log).Length : 0;
                MainForm form = TestSupport.OpenForm(TestSupport.NewFolder(), manifestUrl);

                TestSupport.Click(form, "checkFilesButton");
                TestSupport.PumpUntil(() => !TestSupport.Get<bool>(form, "running"));

                string status = TestSupport.Status(form);
                Assert.StartsWith("Error: ", status);
                // Neither the host nor the scheme may appear in the status shown in the window.
                Assert.DoesNotContain("127.0.0.1", status);
                Assert.DoesNotContain("http", status);
                string entry = File.ReadAllText(log).Substring((int)logLength);
                // The log names the setting, but the host is masked there too.
                Assert.Contains("manifestUrl=", entry);
                Assert.DoesNotContain("127.0.0.1", entry);
                Assert.False(TestSupport.StartUsable(form));
                form.Close();
            });
        }

        [Fact]
        public void CloseButtonAndEscape_CloseTheWindowAndStopMusicAndVideo()
        {
            TestSupport.OnUiThread(() =>
            {
                MainForm byButton = TestSupport.OpenForm(TestSupport.NewFolder(), "http://127.0.0.1:9/manifest.json");
                // The music player exists once the form is open. Closing must release it and the
                // video host, leaving both fields null.
                Assert.NotNull(TestSupport.Get<object>(byButton, "musicPlayer"));
                TestSupport.Click(byButton, "closeButton");
                Assert.True(byButton.IsDisposed);
                Assert.Null(TestSupport.Get<object>(byButton, "musicPlayer"));
                Assert.Null(TestSupport.Get<object>(byButton, "videoOverlayHost"));

                MainForm byEscape = TestSupport.OpenForm(TestSupport.NewFolder(), "http://127.0.0.1:9/manifest.json");
                // Escape is sent straight to the form's OnKeyDown and must close the form just as
                // the button does.
                TestSupport.Call(byEscape, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.True(byEscape.IsDisposed);
            });
        }

        [Fact]
        public void PressInTheDragStrip_LeavesTheWindowRunning()
        {
            TestSupport.OnUiThread(() =>
            {
                MainForm form = TestSupport.OpenForm(TestSupport.NewFolder(), "http://127.0.0.1:9/manifest.json");

                // A left press at (300,10) lies near the top edge, above the video area that
                // starts at y 37. The test only checks that the press does not close or dispose
                // the form.
                TestSupport.Call(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 10, 0));

                Assert.False(form.IsDisposed);
                form.Close();
            });
        }
    }

    public class MainFormLookTests
    {
        /// <summary>
        /// Reads one state image (Normal, Hover, Pressed or Disabled) from the form's named skin
        /// object, so tests can compare it by reference with a button's current image.
        /// </summary>
        private static Image SkinImage(MainForm form, string skin, string state)
        {
            return TestSupport.Get<Image>(TestSupport.Get<object>(form, skin), state);
        }

        [Fact]
        public void Window_IsTheSkinnedBorderless800x600Form()
        {
            TestSupport.OnUiThread(() =>
            {
                MainForm form = TestSupport.OpenForm(
                    TestSupport.NewFolder(),
                    "http://127.0.0.1:9/manifest.json",
                    "\"launcherTitle\":\"Test Realm\",\"useAltBackgroundOverlay\":true,\"statusTextX\":200,\"statusTextY\":900");

                Assert.Equal("Test Realm", form.Text);
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Assert.Equal(new Size(800, 600), form.ClientSize);
                Bitmap background = (Bitmap)form.BackgroundImage;
                Assert.Equal(new Size(800, 600), background.Size);
                // The centre pixel must match neither of these two plain colors.
                Color centre = background.GetPixel(400, 300);
                Assert.NotEqual(Color.FromArgb(0x1e, 0x2a, 0x3a).ToArgb(), centre.ToArgb());
                Assert.NotEqual(Color.FromArgb(0x3a, 0x2a, 0x1e).ToArgb(), centre.ToArgb());
                // The top-left pixel's color is the transparency key, so that color turns
                // see-through wherever it appears on the window.
                Assert.Equal(background.GetPixel(0, 0), form.TransparencyKey);
                // statusTextY 900 would fall below the 600-pixel client area. The expected
                // location keeps the default Y of 511 while still taking X 200.
                Assert.Equal(new Point(200, 511), TestSupport.Get<Label>(form, "statusText").Location);

                Button start = TestSupport.Get<Button>(form, "startButton");
                Button check = TestSupport.Get<Button>(form, "checkFilesButton");
                // Start is disabled before a check, and hovering must not change its disabled
                // image.
                Assert.Same(SkinImage(form, "startSkin", "Disabled"), start.Image);
                TestSupport.Call(start, "OnMouseEnter", EventArgs.Empty);
                Assert.Same(SkinImage(form, "startSkin", "Disabled"), start.Image);
                TestSupport.Call(check, "OnMouseEnter", EventArgs.Empty);
                Assert.Same(SkinImage(form, "checkSkin", "Hover"), check.Image);
                // Check goes from Hover to Pressed on a left press, and back to Normal, not Hover,
                // when the pointer leaves.
                TestSupport.Call(check, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                Assert.Same(SkinImage(form, "checkSkin", "Pressed"), check.Image);
                TestSupport.Call(check, "OnMouseLeave", EventArgs.Empty);
                Assert.Same(SkinImage(form, "checkSkin", "Normal"), check.Image);
                form.Close();
            });
        }

        [Fact]
        public void Banners_SitAtTheVideoAreaCornersAndRefuseNonHttpLinks()
        {
            TestSupport.OnUiThread(() =>
            {
                MainForm form = TestSupport.OpenForm(
                    TestSupport.NewFolder(),
                    "http://127.0.0.1:9/manifest.json",
                    "\"showBannerLeft\":true,\"showBannerRight\":true,\"bannerLeftOpacity\":0.5,\"bannerLeftOffsetX\":5," +
                    "\"bannerLeftOffsetY\":-3,\"bannerRightUrl\":\"file:///etc/passwd\"");
                Control left = TestSupport.Get<Control>(form, "bannerLeft");
                Control right = TestSupport.Get<Control>(form, "bannerRight");

                Assert.True(left.Visible && right.Visible);
                // Left: the base corner (12,383), 2 pixels inside the 780x448 video area at
                // (10,37), plus the offset (5,-3) gives (17,380). Right has no offset, so it sits
                // at 790-2-200 = 588 and at y 383, which is 485-2-100.
                Assert.Equal(new Rectangle(17, 380, 200, 100), left.Bounds);
                Assert.Equal(new Rectangle(588, 383, 200, 100), right.Bounds);
                Assert.Equal(0.5f, TestSupport.Get<float>(left, "Opacity"));

                // A file: link must be refused with a status message instead of being opened.
                TestSupport.Call(right, "OnClick", EventArgs.Empty);
                Assert.Equal("Banner URL blocked (only http/https).", TestSupport.Status(form));
                form.Close();
            });
        }

        [Fact]
        public void MusicPlayer_PrefersLooseTracksAndMovesOnWhenATrackEnds()
        {
            TestSupport.OnUiThread(() =>
            {
                string dir = TestSupport.NewFolder();
                // One loose track in assets/sounds must come first in the list. The three other
                // tracks come from a different folder, the first of them CC_05.mp3.
                string loose = Path.Combine(dir, "assets", "sounds", "INTRO.mp3");
                Directory.CreateDirectory(Path.GetDirectoryName(loose));
                File.WriteAllBytes(loose, new byte[] { 1, 2, 3 });
                MainForm form = TestSupport.OpenForm(dir, "http://127.0.0.1:9/manifest.json");

                string[] tracks = TestSupport.Get<string[]>(form, "musicTracks");
                Assert.Equal(4, tracks.Length);
                Assert.Equal(loose, tracks[0]);
                Assert.Equal("CC_05.mp3", Path.GetFileName(tracks[1]));
                Assert.NotEqual(Path.GetDirectoryName(loose), Path.GetDirectoryName(tracks[1]));
                Assert.True(TestSupport.Get<PictureBox>(form, "musicPlayButton").Visible);

                // Ending a track moves from index 0 to 1.
                TestSupport.Call(form, "MusicPlayer_MediaEnded", null, EventArgs.Empty);
                Assert.Equal(1, TestSupport.Get<int>(form, "currentMusicTrackIndex"));
                TestSupport.Call(TestSupport.Get<PictureBox>(form, "musicPreviousButton"), "OnClick", EventArgs.Empty);
                // Two presses of Previous go from 1 to 0, then wrap from 0 to 3, the last of the
                // four tracks.
                TestSupport.Call(TestSupport.Get<PictureBox>(form, "musicPreviousButton"), "OnClick", EventArgs.Empty);
                Assert.Equal(3, TestSupport.Get<int>(form, "currentMusicTrackIndex"));

                PictureBox loop = TestSupport.Get<PictureBox>(form, "musicLoopButton");
                TestSupport.Call(loop, "OnClick", EventArgs.Empty);
                Assert.Equal("Loop playlist: off", loop.AccessibleName);
                // With looping off, the end of the last track leaves the index at 3 instead of
                // wrapping to 0.
                TestSupport.Call(form, "MusicPlayer_MediaEnded", null, EventArgs.Empty);
                Assert.Equal(3, TestSupport.Get<int>(form, "currentMusicTrackIndex"));
                form.Close();
            });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void VideoOverlay_IsHostedBehindTheControlsOnlyWhenEnabled(bool enabled)
        {
            TestSupport.OnUiThread(() =>
            {
                MainForm form = TestSupport.OpenForm(
                    TestSupport.NewFolder(),
                    "http://127.0.0.1:9/manifest.json",
                    "\"enableVideoOverlay\":" + (enabled ? "true" : "false"));

                Control host = TestSupport.Get<Control>(form, "videoOverlayHost");
                Assert.Equal(enabled, host != null);
                if (enabled)
                {
                    // The host is last in the Controls collection, which in WinForms z-order puts
                    // it behind every other control.
                    Assert.Equal(form.Controls.Count - 1, form.Controls.GetChildIndex(host));
                    // It covers the 780x448 video area at (10,37); when the setting is false, no
                    // host exists at all.
                    Assert.Equal(new Rectangle(10, 37, 780, 448), host.Bounds);
                }

                form.Close();
            });
        }
    }
}
