/*
 * Runs a borderless, skinned launcher window that checks and downloads game files through
 * UpdateService and then starts the game executable. Its background can blend a second image over
 * the first and can show a muted looping video plus two clickable corner banners.
 * CheckFilesAndUpdateAsync runs on the UI thread: it loads the manifest, builds a plan, applies
 * it, and sends progress reports through ReportProgress into two custom bars and one status label.
 * Four flags (running, canCheckFiles, canCancelUpdate, canStartGame) decide which skinned buttons
 * react to clicks; the buttons themselves are never disabled. Images, glyphs, music and video are
 * read from embedded resources or from files under the assets folders, and media is copied to a
 * per-user cache so the WPF players can open it by path. Errors go to a log after URLs, IPv4
 * endpoints and local paths are masked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using Button = System.Windows.Forms.Button;
using Color = System.Drawing.Color;
using Control = System.Windows.Forms.Control;
using Image = System.Drawing.Image;
using Label = System.Windows.Forms.Label;

namespace PelmeTix
{
    /// <summary>
    /// The form is both the view and the controller. Every field below is read and written on the
    /// UI thread: click handlers, Progress&lt;T&gt; callbacks and await continuations all return to
    /// the thread that created the form.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Semi-transparent blue (alpha 190) used while files are being hashed and compared.
        /// ReportProgress switches to DownloadBarColor once bytes start arriving.
        /// </summary>
        private static readonly Color AnalyzeBarColor = Color.FromArgb(190, 40, 120, 255);
        /// <summary>
        /// Semi-transparent fill (alpha 145) for the download phase, so both bar colours blend with
        /// the background copied under the bars.
        /// </summary>
        private static readonly Color DownloadBarColor = Color.FromArgb(145, 236, 214, 96);
        /// <summary>
        /// Matches an http or https URL up to the first whitespace or quote character.
        /// SanitizeSensitiveNetworkInfo applies it first, before the endpoint and path patterns.
        /// </summary>
        private static readonly Regex SensitiveUrlRegex = new Regex(
            @"https?://[^\s""']+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex SensitiveIpv4Regex = new Regex(
            @"\b(?:\d{1,3}\.){3}\d{1,3}(?::\d{1,5})?\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a drive-letter root such as C:\ or a UNC prefix \\ and then everything up to the
        /// end of the line or a tab. The lookbehind skips a drive letter that is glued to a
        /// preceding letter, digit or underscore. Because the match runs to the end of the line,
        /// any text after the path on that line is masked too.
        /// </summary>
        private static readonly Regex SensitiveLocalPathRegex = new Regex(
            @"(?<![A-Za-z0-9_])(?:[A-Za-z]:\\|\\\\)[^\r\n\t]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private readonly LauncherConfig config;
        private readonly string baseDir;
        /// <summary>
        /// Folder holding on-disk fallbacks for background, button, banner and video assets.
        /// LoadAssetImage checks embedded resources before this folder.
        /// </summary>
        private readonly string oldUiAssetsDir;
        private readonly string playerUiAssetsDir;
        private readonly string soundsAssetsDir;
        /// <summary>
        /// Folder that updates are written into, that the write probe tests, and where launch paths
        /// are resolved. It comes from config.ResolveGameRoot once and never changes afterwards.
        /// </summary>
        private readonly string gameRoot;
        /// <summary>
        /// Maps a case-insensitive "folder.file" key such as "old_ui.bg_main.bmp" to the full
        /// manifest resource name. It is built once in the constructor, before any skin is loaded.
        /// </summary>
        private readonly Dictionary<string, string> embeddedResourceLookup;
        private ElementHost videoOverlayHost;
        private MediaElement videoOverlayElement;
        /// <summary>
        /// Set only when the video was copied from resources into the media cache. StopVideoOverlay
        /// deletes this file only when asked to.
        /// </summary>
        private string videoOverlayTempPath;
        private MediaPlayer musicPlayer;
        private string musicTempDir;
        /// <summary>
        /// Index into musicTracks, which is the resolved playlist. Missing tracks were skipped when
        /// it was built, so this index can differ from the position in EmbeddedMusicPlaylist.
        /// </summary>
        private int currentMusicTrackIndex;
        /// <summary>
        /// True only while OpenMusicTrack stops the player and opens a new file.
        /// MusicPlayer_MediaEnded ignores events raised during that window, so a switch of track
        /// cannot trigger another one.
        /// </summary>
        private bool musicChangingTrack;
        private readonly ButtonSkin startSkin;
        private readonly ButtonSkin checkSkin;
        private readonly ButtonSkin cancelSkin;
        private readonly ButtonSkin closeSkin;

        /// <summary>
        /// Exists only while an update runs. The cancel button and FormClosing call Cancel on it,
        /// and the finally block of CheckFilesAndUpdateAsync disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// The manifest from the most recent check. StartGame prefers its launch exe and arguments,
        /// and TryFindRunningGameProcess adds its exe name to the process names it looks for.
        /// </summary>
        private PatchManifest loadedManifest;
        /// <summary>
        /// Guards against starting a second update while one is running. IsButtonInteractive also
        /// reads it, so the check and start buttons look idle and the cancel button looks live
        /// during an update.
        /// </summary>
        private bool running;
        private bool canCancelUpdate;
        private bool canStartGame;
        /// <summary>
        /// The four speed fields form one moving-average state. ResetSpeedTracking clears it at the
        /// start and end of an update and whenever the analysis phase reports progress.
        /// </summary>
        private long speedLastTotalReceived;
        private int speedLastTick;
        private double speedBytesPerSecond;
        private bool speedInitialized;
        /// <summary>
        /// Together with lastStatusRawText, this lets SetStatus skip work when the same message and
        /// colour are requested again.
        /// </summary>
        private bool lastStatusIsError;

        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;
        /// <summary>
        /// Height in pixels of the strip at the top of the client area that drags the window.
        /// Clicks below it do nothing in MainForm_MouseDown.
        /// </summary>
        private const int TopDragHeight = 32;
        /// <summary>
        /// Used when the configured blend opacity is zero, negative or above one. A setting of 0
        /// therefore gives 0.4, not an invisible overlay.
        /// </summary>
        private const float DefaultAltOverlayOpacity = 0.4f;
        /// <summary>
        /// The four insets shrink the 800x600 client area into the rectangle that the video and
        /// banners use. The bottom inset is measured up from the status text or the highest
        /// progress bar, not from the window edge.
        /// </summary>
        private const int VideoOverlayInsetLeft = 10;
        private const int VideoOverlayInsetRight = 10;
        private const int VideoOverlayInsetTop = 37;
        private const int VideoOverlayInsetBottom = 26;
        /// <summary>
        /// Gap kept between a banner and the corner of the video viewport, before the configured
        /// offsets are added.
        /// </summary>
        private const int BannerCornerMarginX = 2;
        private const int BannerCornerMarginY = 2;
        private const string LeftBannerAsset = "banner_left.png";
        private const string RightBannerAsset = "banner_right.png";
        /// <summary>
        /// Fallback bounds for the status label, used whenever a configured value falls outside the
        /// ranges checked in GetConfiguredStatusTextBounds.
        /// </summary>
        private const int DefaultStatusTextX = 127;
        private const int DefaultStatusTextY = 511;   // A larger value moves the text down.
        private const int DefaultStatusTextWidth = 430;
        private const int DefaultStatusTextHeight = 16;
        /// <summary>
        /// Fixed layout for an 800x600 client area. The bars sit just below the default status
        /// line, and their Y values also cap the bottom of the video viewport.
        /// </summary>
        private static readonly Point FileProgressBarLocation = new Point(127, 531);
        private static readonly Size FileProgressBarSize = new Size(430, 6);
        private static readonly Point TotalProgressBarLocation = new Point(127, 546);
        private static readonly Size TotalProgressBarSize = new Size(430, 6);
        private static readonly Point FileProgressTextLocation = new Point(35, 523);
        private static readonly Size FileProgressTextSize = new Size(92, 16);
        private static readonly Point TotalProgressTextLocation = new Point(34, 539);
        private static readonly Size TotalProgressTextSize = new Size(92, 16);
        /// <summary>
        /// Button positions are absolute client coordinates that match the painted background.
        /// Moving a button without changing the artwork misaligns it.
        /// </summary>
        private static readonly Point CheckButtonLocation = new Point(575, 509);
        private static readonly Point CancelButtonLocation = new Point(575, 536);
        private static readonly Point StartButtonLocation = new Point(685, 487);
        private static readonly Point CloseButtonLocation = new Point(768, 15);
        /// <summary>
        /// The five player glyphs are 24 pixels square and spaced 28 pixels apart along the
        /// top-left edge of the window.
        /// </summary>
        private static readonly Size MusicButtonSize = new Size(24, 24);
        private static readonly Point MusicPreviousButtonLocation = new Point(18, 12);
        private static readonly Point MusicStopButtonLocation = new Point(46, 12);
        private static readonly Point MusicPlayButtonLocation = new Point(74, 12);
        private static readonly Point MusicPauseButtonLocation = new Point(102, 12);
        private static readonly Point MusicLoopButtonLocation = new Point(130, 12);
        /// <summary>
        /// Playback order of the launcher music. Each name is looked up first under assets\sounds
        /// and then among the embedded "sounds." resources, and a name found in neither place is
        /// dropped.
        /// </summary>
        private static readonly string[] EmbeddedMusicPlaylist = new string[]
        {
            "INTRO.mp3",
            "CC_05.mp3",
            "D08_F.mp3",
            "NF02_S01.mp3"
        };
        private readonly UpdateService updateService = new UpdateService();
        private readonly BloodProgressBar fileProgressBar = new BloodProgressBar();
        private readonly BloodProgressBar totalProgressBar = new BloodProgressBar();
        private readonly Label statusText = new Label();
        private readonly Label fileProgressText = new Label();
        private readonly Label totalProgressText = new Label();
        private readonly Button checkFilesButton = new Button();
        private readonly Button startButton = new Button();
        private readonly Button cancelButton = new Button();
        private readonly Button closeButton = new Button();
        /// <summary>
        /// Declared as PictureBox but created as PlayerGlyphButton, so each glyph paints the part
        /// of the form background behind it instead of a flat colour.
        /// </summary>
        private readonly PictureBox musicPreviousButton = new PlayerGlyphButton();
        private readonly PictureBox musicStopButton = new PlayerGlyphButton();
        private readonly PictureBox musicPlayButton = new PlayerGlyphButton();
        private readonly PictureBox musicPauseButton = new PlayerGlyphButton();
        private readonly PictureBox musicLoopButton = new PlayerGlyphButton();
        private readonly BannerImageControl bannerLeft = new BannerImageControl();
        private readonly BannerImageControl bannerRight = new BannerImageControl();
        /// <summary>
        /// Empty until TryInitializeMusicPlayer fills it. StopMusicPlayer empties it again, and the
        /// playback methods treat an empty array as "no music".
        /// </summary>
        private string[] musicTracks = new string[0];
        /// <summary>
        /// Loop is on by default. When it is off, the end of the last track stops playback instead
        /// of wrapping to the first track.
        /// </summary>
        private bool musicLoopEnabled = true;
        private bool canCheckFiles = true;
        private string lastStatusRawText = string.Empty;

        /// <summary>
        /// Releasing mouse capture before the caption message lets Windows start its own
        /// window-move loop.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Order matters here. The resource lookup must exist before any skin is loaded, and the
        /// window (with its key colour) must be set up before InitializeUi copies BackColor into
        /// the buttons. Music starts last, once the glyph controls exist.
        /// </summary>
        public MainForm(LauncherConfig launcherConfig, string executableBaseDir)
        {
            config = launcherConfig ?? throw new ArgumentNullException("launcherConfig");
            baseDir = executableBaseDir ?? throw new ArgumentNullException("executableBaseDir");
            oldUiAssetsDir = Path.Combine(baseDir, "assets", "old_ui");
            playerUiAssetsDir = Path.Combine(baseDir, "assets", "player_ui");
            soundsAssetsDir = Path.Combine(baseDir, "assets", "sounds");
            // Resolved once, so every later step (write probe, process check, launch) works on the
            // same folder.
            gameRoot = config.ResolveGameRoot(baseDir);
            embeddedResourceLookup = BuildEmbeddedResourceLookup();

            startSkin = LoadSkin("start_normal.bmp", "start_hover.bmp", "start_pressed.bmp", "start_disabled.bmp");
            checkSkin = LoadSkin("check_normal.bmp", "check_hover.bmp", "check_pressed.bmp", "check_disabled.bmp");
            cancelSkin = LoadSkin("cancel_normal.bmp", "cancel_hover.bmp", "cancel_pressed.bmp", "cancel_disabled.bmp");
            // The close skin reuses its normal image as the disabled image, so the close button
            // never looks greyed out.
            closeSkin = LoadSkin("close_normal.bmp", "close_hover.bmp", "close_pressed.bmp", "close_normal.bmp");

            InitializeWindow();
            InitializeUi();
            TryInitializeMusicPlayer();
        }

        /// <summary>
        /// Sets up a fixed 800x600 borderless window whose key colour is made transparent, so the
        /// shape of the background art becomes the shape of the window.
        /// </summary>
        private void InitializeWindow()
        {
            // A blank configured title falls back to a built-in name, so the taskbar entry is
            // never empty.
            Text = string.IsNullOrWhiteSpace(config.LauncherTitle) ? "ValdeZa Launcher" : config.LauncherTitle;
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(800, 600);
            // Lime is only a placeholder key colour. It stays in effect if no background image
            // loads; otherwise the top-left pixel of the image replaces it below.
            BackColor = Color.Lime;
            TransparencyKey = Color.Lime;
            BackgroundImageLayout = ImageLayout.None;
            DoubleBuffered = true;
            KeyPreview = true;
            ShowIcon = true;
            // Taking the icon from the executable can fail, for example with no associated icon.
            // The window then keeps the default icon and startup goes on.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }

            Image main = LoadAssetImage("bg_main.bmp");
            Image alt = LoadAssetImage("bg_alt.bmp");
            if (main != null)
            {
                // The alternate image is blended only when it is enabled in config and the image
                // actually loaded. In every other case the main image is used as it is.
                bool useOverlay = config.UseAltBackgroundOverlay;
                float overlayOpacity = config.AltBackgroundOverlayOpacity;
                if (overlayOpacity <= 0f || overlayOpacity > 1f)
                {
                    overlayOpacity = DefaultAltOverlayOpacity;
                }
                if (useOverlay && alt != null)
                {
                    BackgroundImage = BuildOverlayBackground(main, alt, overlayOpacity);
                    // BuildOverlayBackground draws both sources into a new bitmap, so the
                    // originals can be disposed right away.
                    main.Dispose();
                    alt.Dispose();
                }
                else
                {
                    BackgroundImage = main;
                    if (alt != null)
                    {
                        alt.Dispose();
                    }
                }
                // The pixel at (0,0) becomes both the back colour and the transparency key, so
                // every background pixel of that exact colour turns into a hole in the window. The
                // buttons later copy this BackColor to hide their flat borders.
                Bitmap bg = BackgroundImage as Bitmap;
                if (bg != null)
                {
                    Color p = bg.GetPixel(0, 0);
                    BackColor = p;
                    TransparencyKey = p;
                }
            }

            KeyDown += MainForm_KeyDown;
            FormClosing += MainForm_FormClosing;
            MouseDown += MainForm_MouseDown;
            // The video host is created here, before InitializeUi adds the other controls, so
            // BringUiToFront can later send it behind everything else.
            TryInitializeVideoOverlay();
        }

        /// <summary>
        /// Builds the progress bars, labels, skinned buttons, banners and music glyphs, wires the
        /// click handlers to the state flags, and sets the initial z-order.
        /// </summary>
        private void InitializeUi()
        {
            fileProgressBar.Location = FileProgressBarLocation;
            fileProgressBar.Size = FileProgressBarSize;
            fileProgressBar.FillColor = AnalyzeBarColor;
            totalProgressBar.Location = TotalProgressBarLocation;
            totalProgressBar.Size = TotalProgressBarSize;
            totalProgressBar.FillColor = AnalyzeBarColor;
            fileProgressBar.Value = 0;
            totalProgressBar.Value = 0;

            // AutoSize is off so the label keeps its fixed bounds. FitTextToStatusLabel shortens
            // long text to fit instead of letting the label grow.
            statusText.AutoSize = false;
            statusText.TextAlign = ContentAlignment.MiddleCenter;
            statusText.UseCompatibleTextRendering = true;
            // Status bounds come from config, checked against the client size. Banners and the
            // video viewport derive their bottom edge from these same bounds.
            Rectangle statusBounds = GetConfiguredStatusTextBounds();
            statusText.Location = statusBounds.Location;
            statusText.Size = statusBounds.Size;
            statusText.Font = new Font("Tahoma", 9f, FontStyle.Regular, GraphicsUnit.Point);
            statusText.ForeColor = Color.FromArgb(76, 129, 171);
            statusText.BackColor = Color.Transparent;
            // The first SetStatus call also fills the dedupe fields, so calling it again with this
            // text later does nothing.
            SetStatus("Ready to check files.", false);

            fileProgressText.AutoSize = false;
            fileProgressText.Text = "File Download";
            fileProgressText.Location = FileProgressTextLocation;
            fileProgressText.Size = FileProgressTextSize;
            fileProgressText.Font = new Font("Tahoma", 9f, FontStyle.Regular, GraphicsUnit.Point);
            fileProgressText.ForeColor = Color.FromArgb(120, 181, 236);
            fileProgressText.BackColor = Color.Transparent;

            totalProgressText.AutoSize = false;
            totalProgressText.Text = "Total Progress";
            totalProgressText.Location = TotalProgressTextLocation;
            totalProgressText.Size = TotalProgressTextSize;
            totalProgressText.Font = new Font("Tahoma", 9f, FontStyle.Regular, GraphicsUnit.Point);
            totalProgressText.ForeColor = Color.FromArgb(120, 181, 236);
            totalProgressText.BackColor = Color.Transparent;

            // Each button gets its skin and its hover and press handlers here. The click handlers
            // below add a second check of the state flags, because the buttons stay Enabled at all
            // times.
            ConfigureImageButton(checkFilesButton, CheckButtonLocation, new Size(100, 26), checkSkin);
            ConfigureImageButton(cancelButton, CancelButtonLocation, new Size(100, 26), cancelSkin);
            ConfigureImageButton(startButton, StartButtonLocation, new Size(94, 91), startSkin);
            ConfigureImageButton(closeButton, CloseButtonLocation, new Size(19, 19), closeSkin);
            InitializeBanners();
            InitializeMusicControls();

            // The async lambda awaits on the UI thread. A second click while an update runs
            // returns early, both from canCheckFiles here and from the running check inside.
            checkFilesButton.Click += async (_, __) =>
            {
                if (!canCheckFiles)
                {
                    return;
                }
                await CheckFilesAndUpdateAsync().ConfigureAwait(true);
            };
            // Cancel only signals the token. The running update ends through
            // OperationCanceledException, and its finally block restores the buttons.
            cancelButton.Click += (_, __) =>
            {
                if (!canCancelUpdate)
                {
                    return;
                }
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                }
            };
            // Starting is allowed only after a successful check and never during one. canStartGame
            // is set only from updateSucceeded, so a failed or canceled update blocks launching.
            startButton.Click += (_, __) =>
            {
                if (!canStartGame)
                {
                    return;
                }
                if (running)
                {
                    return;
                }
                StartGame();
            };
            closeButton.Click += (_, __) => Close();
            // Initial state: only checking is possible, so start and cancel show their disabled
            // skins until a check finishes.
            canCheckFiles = true;
            canCancelUpdate = false;
            canStartGame = false;

            // Controls added first sit at the back. BringUiToFront below fixes the final stacking
            // order, so this order matters less.
            Controls.Add(fileProgressBar);
            Controls.Add(totalProgressBar);
            Controls.Add(statusText);
            Controls.Add(fileProgressText);
            Controls.Add(totalProgressText);
            Controls.Add(bannerLeft);
            Controls.Add(bannerRight);
            Controls.Add(checkFilesButton);
            Controls.Add(cancelButton);
            Controls.Add(startButton);
            Controls.Add(closeButton);
            Controls.Add(musicPreviousButton);
            Controls.Add(musicStopButton);
            Controls.Add(musicPlayButton);
            Controls.Add(musicPauseButton);
            Controls.Add(musicLoopButton);
            UpdateButtonVisuals();
            BringUiToFront();
        }

        /// <summary>
        /// Runs one full check-and-update cycle: preconditions, manifest, plan, downloads. Every
        /// await resumes on the UI thread, so the bars and labels are updated directly. The finally
        /// block always restores the flags, even after the early returns.
        /// </summary>
        private async Task CheckFilesAndUpdateAsync()
        {
            if (running)
            {
                return;
            }

            // Stays false on every early return, cancel or error, which leaves the start button
            // inactive for the next click.
            bool updateSucceeded = false;
            running = true;
            cancellationTokenSource = new CancellationTokenSource();
            canCheckFiles = false;
            canStartGame = false;
            canCancelUpdate = true;
            UpdateButtonVisuals();

            try
            {
                // Created before the process and write checks, so a missing folder is not reported
                // as a permission problem.
                Directory.CreateDirectory(gameRoot);
                ResetSpeedTracking();
                fileProgressBar.Value = 0;
                totalProgressBar.Value = 0;
                fileProgressBar.FillColor = AnalyzeBarColor;
                totalProgressBar.FillColor = AnalyzeBarColor;
                SetStatus("Checking files...", false);
                // Both checks set their own error status. Returning here skips the download while
                // the finally block still re-enables the check button.
                if (!EnsureGameClosedForUpdate())
                {
                    return;
                }
                if (!EnsureWritableGameRoot())
                {
                    return;
                }

                // The announcement, if any, is shown right away and stays visible until the first
                // progress report replaces it.
                loadedManifest = await updateService.LoadManifestAsync(config.ManifestUrl, cancellationTokenSource.Token).ConfigureAwait(true);
                if (!string.IsNullOrWhiteSpace(loadedManifest.Announcement))
                {
                    SetStatus(loadedManifest.Announcement, false);
                }

                // Progress<T> built on the UI thread posts each report back to that thread, so
                // ReportProgress can touch controls even if UpdateService reports from worker
                // threads.
                var progress = new Progress<UpdateProgress>(ReportProgress);
                UpdatePlan plan = await updateService.BuildPlanAsync(
                    loadedManifest,
                    gameRoot,
                    progress,
                    config.StrictLocalHashCheck,
                    config.AlwaysHashSystemFiles,
                    config.SystemHashCheckDelayMs,
                    cancellationTokenSource.Token).ConfigureAwait(true);

                // An empty plan means every local file already matches. Both bars are filled and
                // the run counts as a success without calling ApplyUpdatesAsync.
                if (plan.FilesToDownload.Count == 0)
                {
                    fileProgressBar.Value = 100;
                    totalProgressBar.Value = 100;
                    SetStatus("All files updated.", false);
                    updateSucceeded = true;
                    return;
                }

                await updateService.ApplyUpdatesAsync(
                    loadedManifest,
                    plan,
                    gameRoot,
                    config.DownloadDelayMs,
                    config.DownloadProgressIntervalMs,
                    progress,
                    cancellationTokenSource.Token).ConfigureAwait(true);
                fileProgressBar.Value = 100;
                totalProgressBar.Value = 100;
                SetStatus("All files updated.", false);
                updateSucceeded = true;
            }
            catch (OperationCanceledException)
            {
                SetStatus("Update canceled.", true);
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the status line gets a masked,
                // one-line, 120-character summary.
                AppendLauncherLog(ex);
                SetStatus("Error: " + BuildShortErrorMessage(ex), true);
            }
            finally
            {
                // Speed state is cleared so a later run does not compute speed from this run's
                // byte counter.
                ResetSpeedTracking();
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Dispose();
                    cancellationTokenSource = null;
                }
                canCheckFiles = true;
                canCancelUpdate = false;
                // Start becomes available only when this run ended with updateSucceeded set.
                canStartGame = updateSucceeded;
                running = false;
                UpdateButtonVisuals();
            }
        }

        /// <summary>
        /// Turns an UpdateProgress into bar values, bar colour and status text. TotalToDownload
        /// greater than zero marks the download phase; otherwise a positive TotalFiles marks the
        /// analysis phase. A report with neither changes only the status text.
        /// </summary>
        private void ReportProgress(UpdateProgress progress)
        {
            if (progress == null)
            {
                return;
            }

            if (progress.TotalToDownload > 0)
            {
                // Speed is sampled from the running total, not the per-file count, so it stays
                // smooth across file boundaries.
                UpdateDownloadSpeed(progress.TotalReceived);
                fileProgressBar.FillColor = DownloadBarColor;
                totalProgressBar.FillColor = DownloadBarColor;
                // Example: 512 KB of a 2 MB file gives 25 on the file bar, and 30 MB of 120 MB
                // gives 25 on the total bar.
                fileProgressBar.Value = Percent(progress.CurrentFileReceived, progress.CurrentFileTotal);
                totalProgressBar.Value = Percent(progress.TotalReceived, progress.TotalToDownload);
            }
            else if (progress.TotalFiles > 0)
            {
                // During analysis the file bar stays empty and the total bar shows files checked
                // out of files total; for example index 150 of 600 gives 25.
                ResetSpeedTracking();
                fileProgressBar.FillColor = AnalyzeBarColor;
                totalProgressBar.FillColor = AnalyzeBarColor;
                fileProgressBar.Value = 0;
                totalProgressBar.Value = Percent(progress.CurrentIndex, progress.TotalFiles);
            }

            if (!string.IsNullOrWhiteSpace(progress.StatusText))
            {
                string statusTextValue = progress.StatusText;
                // Status text is rewritten only when the service's text begins with "Downloading "
                // and a speed has been measured. The first report after a reset has speed 0, so
                // the service's own text shows until the next sample.
                if (progress.TotalToDownload > 0 &&
                    statusTextValue.StartsWith("Downloading ", StringComparison.OrdinalIgnoreCase) &&
                    speedBytesPerSecond > 0.1d)
                {
                    // Only the file name part is shown. If the path ends in a separator, the whole
                    // path is used, or "file" when there is no path.
                    string fileName = Path.GetFileName(progress.CurrentFile ?? string.Empty);
                    if (string.IsNullOrWhiteSpace(fileName))
                    {
                        fileName = progress.CurrentFile ?? "file";
                    }
                    // Example: a 5,242,880-byte file at 870,000 B/s reads "Downloading a.dat [size
                    // 5.000 MB > 7.0 Mbps]".
                    statusTextValue = "Downloading " + fileName +
                        " [size " + FormatSize(progress.CurrentFileTotal) + " > " + FormatSpeed(speedBytesPerSecond) + "]";
                }
                SetStatus(statusTextValue, false);
            }
        }

        private void ResetSpeedTracking()
        {
            speedLastTotalReceived = 0;
            speedLastTick = 0;
            speedBytesPerSecond = 0d;
            speedInitialized = false;
        }

        /// <summary>
        /// Exponential moving average of download speed. The first call only records a baseline.
        /// Later calls update at most once per 250 ms, and a total that goes backwards starts a new
        /// baseline.
        /// </summary>
        private void UpdateDownloadSpeed(long totalReceived)
        {
            int now = Environment.TickCount;
            if (!speedInitialized)
            {
                speedInitialized = true;
                speedLastTick = now;
                speedLastTotalReceived = totalReceived;
                speedBytesPerSecond = 0d;
                return;
            }

            // Int subtraction of TickCount values still gives the right elapsed time across the
            // wrap at int.MaxValue, as long as less than about 24 days have passed.
            int elapsedMs = now - speedLastTick;
            if (elapsedMs < 250)
            {
                return;
            }

            long deltaBytes = totalReceived - speedLastTotalReceived;
            // A smaller total than last time means the counter was reset, for example by a retry.
            // The tracker rebases and keeps the old speed out of the average.
            if (deltaBytes < 0)
            {
                ResetSpeedTracking();
                speedInitialized = true;
                speedLastTick = now;
                speedLastTotalReceived = totalReceived;
                return;
            }

            // Example: 500,000 new bytes over 500 ms gives 1,000,000 B/s. Math.Max guards the
            // division, although elapsedMs is at least 250 here.
            double instantSpeed = (deltaBytes * 1000d) / Math.Max(1, elapsedMs);
            if (speedBytesPerSecond <= 0.01d)
            {
                speedBytesPerSecond = instantSpeed;
            }
            else
            {
                // Weights 0.65 old and 0.35 new. With an old value of 800,000 and an instant value
                // of 1,000,000 the result is 870,000 B/s.
                speedBytesPerSecond = (speedBytesPerSecond * 0.65d) + (instantSpeed * 0.35d);
            }
            speedLastTick = now;
            speedLastTotalReceived = totalReceived;
        }

        /// <summary>
        /// Converts bytes to bits with decimal prefixes. 870,000 B/s is 6.96 Mbps and prints "7.0
        /// Mbps"; 100,000 B/s is 0.8 Mbps, below one, so it prints "800 Kbps".
        /// </summary>
        private static string FormatSpeed(double bytesPerSecond)
        {
            double mbps = (bytesPerSecond * 8d) / (1000d * 1000d);
            if (mbps >= 1d)
            {
                return mbps.ToString("0.0", CultureInfo.InvariantCulture) + " Mbps";
            }

            double kbps = (bytesPerSecond * 8d) / 1000d;
            return kbps.ToString("0", CultureInfo.InvariantCulture) + " Kbps";
        }

        /// <summary>
        /// Uses binary megabytes with three decimals, so 5,242,880 bytes prints "5.000 MB". Zero or
        /// unknown sizes print "0.000 MB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes <= 0)
            {
                return "0.000 MB";
            }

            double mb = bytes / 1048576d;
            return mb.ToString("0.000", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Chooses the executable and arguments, with manifest values ahead of config, resolves the
        /// path under gameRoot, and starts the process. Missing files show a message box, and start
        /// failures go to the status line.
        /// </summary>
        private void StartGame()
        {
            string configuredExe = !string.IsNullOrWhiteSpace(loadedManifest?.LaunchExe)
                ? loadedManifest.LaunchExe
                : config.GameExe;
            string configuredArgs = !string.IsNullOrWhiteSpace(loadedManifest?.LaunchArgs)
                ? loadedManifest.LaunchArgs
                : config.GameArgs;
            // A manifest or config exe that is rooted, contains a colon, or has a "." or ".."
            // segment is replaced by the config exe. The arguments chosen above are kept.
            if (!IsSafeRelativeExecutablePath(configuredExe))
            {
                configuredExe = config.GameExe;
            }

            if (string.IsNullOrWhiteSpace(configuredExe))
            {
                MessageBox.Show(
                    this,
                    "No game executable configured.",
                    "Start Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // This may return a fallback executable found by name if the configured one is
            // missing.
            string exePath = ResolveLaunchExecutablePath(configuredExe);

            if (!File.Exists(exePath))
            {
                MessageBox.Show(
                    this,
                    "Executable not found: " + exePath +
                    "\r\n\r\nCurrent mode only uses project folder:\r\n" + gameRoot,
                    "Start Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The working directory is the folder of the exe, so the game can find files beside
            // it. UseShellExecute is false, so the file is started directly rather than through a
            // shell file association.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = configuredArgs ?? string.Empty,
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = false
            };
            try
            {
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                AppendLauncherLog(ex);
                SetStatus("Start error: " + BuildShortErrorMessage(ex), true);
            }
        }

        /// <summary>
        /// Accepts only a plain relative path that stays inside its base folder. Forward slashes
        /// are normalised first, so "bin/../x.exe" is rejected just like "bin\..\x.exe". Empty
        /// segments from doubled separators are ignored.
        /// </summary>
        private static bool IsSafeRelativeExecutablePath(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return false;
            }

            string candidate = exePath.Trim().Replace('/', '\\');
            if (Path.IsPathRooted(candidate) || candidate.IndexOf(':') >= 0)
            {
                return false;
            }

            string[] segments = candidate.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string segment in segments)
            {
                if (string.Equals(segment, ".", StringComparison.Ordinal)
                    || string.Equals(segment, "..", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the configured path if it exists. Otherwise it returns the first existing file
        /// from a fixed list of common executable names, checking the system subfolder before the
        /// root, and finally the configured path again.
        /// </summary>
        private string ResolveLaunchExecutablePath(string configuredExe)
        {
            string configuredPath = Path.IsPathRooted(configuredExe)
                ? configuredExe
                : Path.Combine(gameRoot, configuredExe);
            if (File.Exists(configuredPath))
            {
                return configuredPath;
            }

            string[] preferredCandidates = new[]
            {
                @"system\L2.exe",
                @"system\l2.exe",
                @"system\Lineage2.exe",
                @"system\lineage2.exe",
                "L2.exe",
                "l2.exe",
                "Lineage2.exe",
                "lineage2.exe"
            };

            for (int i = 0; i < preferredCandidates.Length; i++)
            {
                string candidate = Path.Combine(gameRoot, preferredCandidates[i]);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // Keep original path so caller can show unified "not found" error.
            return configuredPath;
        }

        /// <summary>
        /// Blocks the update while any known game process runs, since files that are in use could
        /// not be replaced. The status names the process found.
        /// </summary>
        private bool EnsureGameClosedForUpdate()
        {
            string runningProcessName;
            if (!TryFindRunningGameProcess(out runningProcessName))
            {
                return true;
            }

            SetStatus("Logout Lineage2 game before update. (" + runningProcessName + ".exe)", true);
            return false;
        }

        /// <summary>
        /// Collects process names (without extension) from config, from the last loaded manifest
        /// and from a fixed list, in a case-insensitive set so duplicates are checked once. It
        /// stops at the first name that has a running process.
        /// </summary>
        private bool TryFindRunningGameProcess(out string processName)
        {
            processName = null;
            var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddProcessNameTarget(targets, config.GameExe);
            // On the first check of a session loadedManifest is still null, because the manifest
            // loads after this check, so only config and the fixed names apply.
            AddProcessNameTarget(targets, loadedManifest != null ? loadedManifest.LaunchExe : null);
            targets.Add("L2");
            targets.Add("lineage2");
            targets.Add("l2bin");
            targets.Add("l2swarm");
            targets.Add("l2tower");

            foreach (string target in targets)
            {
                Process[] matches = null;
                try
                {
                    // GetProcessesByName expects the bare name without ".exe", which is why
                    // AddProcessNameTarget strips the extension.
                    matches = Process.GetProcessesByName(target);
                    if (matches != null && matches.Length > 0)
                    {
                        processName = target;
                        return true;
                    }
                }
                catch
                {
                    // ignore and continue other candidates
                }
                finally
                {
                    // Every Process object returned is disposed, whether or not it matched, so no
                    // process handles stay open.
                    if (matches != null)
                    {
                        for (int i = 0; i < matches.Length; i++)
                        {
                            try
                            {
                                matches[i].Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reduces a configured path such as "system\game.exe" to "game". Inputs that are blank or
        /// have no file name add nothing.
        /// </summary>
        private static void AddProcessNameTarget(HashSet<string> targets, string configuredExePath)
        {
            if (targets == null || string.IsNullOrWhiteSpace(configuredExePath))
            {
                return;
            }

            string fileName = Path.GetFileName(configuredExePath.Trim());
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            string nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            if (string.IsNullOrWhiteSpace(nameWithoutExt))
            {
                return;
            }

            targets.Add(nameWithoutExt);
        }

        /// <summary>
        /// Makes a WinForms button show only its skin image: flat, no border, and every state
        /// colour set to the form's key colour so those areas turn transparent. The mouse handlers
        /// switch images but check interactivity each time, so a flag change made during hover
        /// shows on the next mouse event.
        /// </summary>
        private void ConfigureImageButton(Button button, Point location, Size size, ButtonSkin skin)
        {
            button.Location = location;
            button.Size = size;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.BorderColor = BackColor;
            button.FlatAppearance.MouseDownBackColor = BackColor;
            button.FlatAppearance.MouseOverBackColor = BackColor;
            button.BackColor = BackColor;
            button.UseVisualStyleBackColor = false;
            button.Text = string.Empty;
            button.TabStop = false;
            button.Cursor = Cursors.Hand;
            button.ImageAlign = ContentAlignment.MiddleCenter;
            button.TextImageRelation = TextImageRelation.Overlay;

            button.MouseEnter += (_, __) =>
            {
                if (!IsButtonInteractive(button))
                {
                    SetButtonSkin(button, skin, ButtonVisualState.Disabled);
                }
                else
                {
                    SetButtonSkin(button, skin, ButtonVisualState.Hover);
                }
            };
            button.MouseLeave += (_, __) =>
            {
                if (!IsButtonInteractive(button))
                {
                    SetButtonSkin(button, skin, ButtonVisualState.Disabled);
                }
                else
                {
                    SetButtonSkin(button, skin, ButtonVisualState.Normal);
                }
            };
            button.MouseDown += (_, __) =>
            {
                if (!IsButtonInteractive(button))
                {
                    SetButtonSkin(button, skin, ButtonVisualState.Disabled);
                }
                else
                {
                    SetButtonSkin(button, skin, ButtonVisualState.Pressed);
                }
            };
            // After release the pointer is still over the button, so the skin goes back to hover
            // rather than normal.
            button.MouseUp += (_, __) =>
            {
                if (!IsButtonInteractive(button))
                {
                    SetButtonSkin(button, skin, ButtonVisualState.Disabled);
                }
                else
                {
                    SetButtonSkin(button, skin, ButtonVisualState.Hover);
                }
            };
        }

        /// <summary>
        /// Wires the five glyphs to the player methods. They start hidden, and only a successful
        /// TryInitializeMusicPlayer makes them visible.
        /// </summary>
        private void InitializeMusicControls()
        {
            ConfigureMusicGlyphButton(musicPreviousButton, MusicPreviousButtonLocation, "player_previous.png", "Previous track");
            ConfigureMusicGlyphButton(musicStopButton, MusicStopButtonLocation, "player_stop.png", "Stop music");
            ConfigureMusicGlyphButton(musicPlayButton, MusicPlayButtonLocation, "player_play.png", "Play music");
            ConfigureMusicGlyphButton(musicPauseButton, MusicPauseButtonLocation, "player_pause.png", "Pause music");
            ConfigureMusicGlyphButton(musicLoopButton, MusicLoopButtonLocation, "player_loop.png", "Loop playlist");

            musicPreviousButton.Click += (_, __) => PlayPreviousMusicTrack();
            musicStopButton.Click += (_, __) => StopMusic();
            musicPlayButton.Click += (_, __) => PlayMusic();
            musicPauseButton.Click += (_, __) => PauseMusic();
            musicLoopButton.Click += (_, __) => ToggleMusicLoop();
            UpdateMusicLoopButtonVisual();
            SetMusicControlsVisible(false);
        }

        private void ConfigureMusicGlyphButton(PictureBox control, Point location, string glyphFileName, string accessibleName)
        {
            control.Location = location;
            control.Size = MusicButtonSize;
            control.BackColor = Color.Transparent;
            control.SizeMode = PictureBoxSizeMode.CenterImage;
            control.TabStop = false;
            control.Cursor = Cursors.Hand;
            control.AccessibleName = accessibleName;
            // The image may be null if the glyph exists neither as a resource nor as a file, in
            // which case the control shows only the copied background.
            control.Image = LoadPlayerGlyph(glyphFileName);
        }

        private void SetMusicControlsVisible(bool visible)
        {
            musicPreviousButton.Visible = visible;
            musicStopButton.Visible = visible;
            musicPlayButton.Visible = visible;
            musicPauseButton.Visible = visible;
            musicLoopButton.Visible = visible;
            // Bringing them forward only when shown keeps them above the video host and the
            // banners.
            if (visible)
            {
                musicPreviousButton.BringToFront();
                musicStopButton.BringToFront();
                musicPlayButton.BringToFront();
                musicPauseButton.BringToFront();
                musicLoopButton.BringToFront();
            }
        }

        /// <summary>
        /// The left banner anchors to the bottom-left corner of the video viewport and the right
        /// banner to the bottom-right corner, each shifted by its configured offset.
        /// </summary>
        private void InitializeBanners()
        {
            ConfigureBanner(
                bannerLeft,
                config.ShowBannerLeft,
                LeftBannerAsset,
                config.BannerLeftOpacity,
                true,
                config.BannerLeftOffsetX,
                config.BannerLeftOffsetY,
                config.BannerLeftUrl);
            ConfigureBanner(
                bannerRight,
                config.ShowBannerRight,
                RightBannerAsset,
                config.BannerRightOpacity,
                false,
                config.BannerRightOffsetX,
                config.BannerRightOffsetY,
                config.BannerRightUrl);
        }

        /// <summary>
        /// Resets the banner to hidden and empty first, so a disabled banner or a missing image
        /// leaves nothing clickable. It then places the image at its corner and clamps it inside
        /// the client area.
        /// </summary>
        private void ConfigureBanner(
            BannerImageControl banner,
            bool enabled,
            string imageFileName,
            float opacity,
            bool leftAnchor,
            int offsetX,
            int offsetY,
            string targetUrl)
        {
            banner.Visible = false;
            banner.TargetUrl = string.Empty;
            banner.Cursor = Cursors.Default;
            banner.TabStop = false;
            banner.BackColor = Color.Transparent;
            banner.Opacity = ClampOpacity(opacity);
            banner.BannerImage = null;

            if (!enabled)
            {
                return;
            }

            Image bannerImage = LoadAssetImage(imageFileName);
            if (bannerImage == null)
            {
                return;
            }

            Rectangle viewport = GetVideoOverlayViewport();
            int left;
            if (leftAnchor)
            {
                // With the default viewport (X 10) and zero offset, the left edge is 10 + 2 = 12.
                left = viewport.Left + BannerCornerMarginX + offsetX;
            }
            else
            {
                // The default viewport's right edge is 790; a 200-pixel-wide image with zero
                // offset starts at 790 - 200 - 2 = 588.
                left = viewport.Right - bannerImage.Width - BannerCornerMarginX + offsetX;
            }

            // The default viewport's bottom edge is 485; a 100-pixel-tall image with zero offset
            // gets top 485 - 100 - 2 = 383.
            int top = viewport.Bottom - bannerImage.Height - BannerCornerMarginY + offsetY;
            // Clamping keeps the whole image inside 800x600. An image larger than the client area
            // is pinned to 0.
            if (left < 0)
            {
                left = 0;
            }
            else if (left > ClientSize.Width - bannerImage.Width)
            {
                left = Math.Max(0, ClientSize.Width - bannerImage.Width);
            }
            if (top < 0)
            {
                top = 0;
            }
            else if (top > ClientSize.Height - bannerImage.Height)
            {
                top = Math.Max(0, ClientSize.Height - bannerImage.Height);
            }

            banner.Location = new Point(left, top);
            banner.Size = new Size(bannerImage.Width, bannerImage.Height);
            banner.BannerImage = bannerImage;
            banner.TargetUrl = targetUrl ?? string.Empty;
            banner.Visible = true;
            banner.Cursor = string.IsNullOrWhiteSpace(banner.TargetUrl) ? Cursors.Default : Cursors.Hand;
            // Removing the handler before adding it means a second call for the same banner does
            // not make one click open the link twice.
            banner.Click -= Banner_Click;
            banner.Click += Banner_Click;
        }

        private static float ClampOpacity(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }
            if (value > 1f)
            {
                return 1f;
            }
            return value;
        }

        /// <summary>
        /// Opens the banner's link in the default browser, but only for absolute http or https
        /// URLs. Other schemes are refused with a status message.
        /// </summary>
        private void Banner_Click(object sender, EventArgs e)
        {
            var banner = sender as BannerImageControl;
            if (banner == null || string.IsNullOrWhiteSpace(banner.TargetUrl))
            {
                return;
            }

            Uri safeUri;
            if (!TryGetSafeWebUrl(banner.TargetUrl, out safeUri))
            {
                SetStatus("Banner URL blocked (only http/https).", true);
                return;
            }

            try
            {
                // UseShellExecute is needed here so Windows hands the URL to the registered
                // browser.
                var psi = new ProcessStartInfo
                {
                    FileName = safeUri.ToString(),
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                AppendLauncherLog(ex);
                SetStatus("Banner link error: " + BuildShortErrorMessage(ex), true);
            }
        }

        /// <summary>
        /// Creates the WPF MediaPlayer only when music is enabled and at least one track was
        /// resolved. Any failure is logged and the glyphs are hidden, so the launcher runs on
        /// without music.
        /// </summary>
        private void TryInitializeMusicPlayer()
        {
            try
            {
                if (!config.MusicEnabled)
                {
                    SetMusicControlsVisible(false);
                    return;
                }

                musicTracks = ResolveMusicPlaylist();
                if (musicTracks.Length == 0)
                {
                    SetMusicControlsVisible(false);
                    return;
                }

                musicPlayer = new MediaPlayer();
                // Configured volume is clamped to the 0..1 range that MediaPlayer accepts; for
                // example 1.5 becomes 1.
                musicPlayer.Volume = Math.Max(0d, Math.Min(1d, config.MusicVolume));
                musicPlayer.MediaEnded += MusicPlayer_MediaEnded;
                currentMusicTrackIndex = 0;
                SetMusicControlsVisible(true);
                OpenMusicTrack(currentMusicTrackIndex);
                PlayMusic();
            }
            catch (Exception ex)
            {
                AppendLauncherLog(ex);
                SetMusicControlsVisible(false);
            }
        }

        /// <summary>
        /// Builds absolute paths in playlist order, preferring a file under assets\sounds and
        /// falling back to a copy of the embedded resource in the media cache.
        /// </summary>
        private string[] ResolveMusicPlaylist()
        {
            List<string> tracks = new List<string>();

            for (int i = 0; i < EmbeddedMusicPlaylist.Length; i++)
            {
                string fileName = EmbeddedMusicPlaylist[i];
                string candidate = Path.Combine(soundsAssetsDir, fileName);
                if (File.Exists(candidate))
                {
                    tracks.Add(candidate);
                    continue;
                }

                string extracted = TryExtractEmbeddedMusicToTemp(fileName);
                if (!string.IsNullOrWhiteSpace(extracted))
                {
                    tracks.Add(extracted);
                }
            }

            return tracks.ToArray();
        }

        /// <summary>
        /// Copies one embedded track into the per-user media cache and returns its path, or null if
        /// there is no such resource or the copy fails.
        /// </summary>
        private string TryExtractEmbeddedMusicToTemp(string fileName)
        {
            string resourceName = FindEmbeddedResourceName("sounds", fileName);
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                return null;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(musicTempDir))
                {
                    musicTempDir = GetMediaCacheDirectory();
                }
                Directory.CreateDirectory(musicTempDir);

                string outputPath = Path.Combine(musicTempDir, fileName);
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    long expectedLength;
                    try
                    {
                        expectedLength = stream.Length;
                    }
                    catch
                    {
                        expectedLength = -1L;
                    }

                    // A cached file of the same length as the resource is reused without being
                    // written again. If the stream cannot report its length, the file is always
                    // rewritten.
                    if (expectedLength > 0 && IsFileLengthMatch(outputPath, expectedLength))
                    {
                        return outputPath;
                    }

                    // FileMode.Create truncates a stale or partial file. FileShare.Read lets a
                    // player that already holds the file keep reading it.
                    using (FileStream output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        stream.CopyTo(output);
                    }
                }
                return outputPath;
            }
            catch (Exception ex)
            {
                AppendLauncherLog(ex);
                return null;
            }
        }

        /// <summary>
        /// Wraps the index around: -1 opens the last track and Length opens the first. With four
        /// tracks, "previous" from index 0 goes to 3 and "next" from 3 goes to 0.
        /// </summary>
        private void OpenMusicTrack(int trackIndex)
        {
            if (musicPlayer == null || musicTracks == null || musicTracks.Length == 0)
            {
                return;
            }

            if (trackIndex < 0)
            {
                trackIndex = musicTracks.Length - 1;
            }
            else if (trackIndex >= musicTracks.Length)
            {
                trackIndex = 0;
            }
            currentMusicTrackIndex = trackIndex;
            musicChangingTrack = true;
            try
            {
                musicPlayer.Stop();
                // Track paths are absolute file paths, which the Uri constructor turns into file
                // URIs for MediaPlayer.
                musicPlayer.Open(new Uri(musicTracks[currentMusicTrackIndex], UriKind.Absolute));
            }
            finally
            {
                musicChangingTrack = false;
            }
        }

        /// <summary>
        /// Resumes from the current position, so after PauseMusic playback continues where it
        /// stopped, and after StopMusic it starts from zero.
        /// </summary>
        private void PlayMusic()
        {
            try
            {
                if (musicPlayer == null || musicTracks == null || musicTracks.Length == 0)
                {
                    return;
                }
                musicPlayer.Play();
            }
            catch (Exception ex)
            {
                AppendLauncherLog(ex);
            }
        }

        private void PauseMusic()
        {
            try
            {
                if (musicPlayer != null)
                {
                    musicPlayer.Pause();
                }
            }
            catch (Exception ex)
            {
                AppendLauncherLog(ex);
            }
        }

        private void StopMusic()
        {
            try
            {
                if (musicPlayer == null)
                {
                    return;
                }
                musicPlayer.Stop();
                // Resetting the position makes the next Play start the track from the beginning,
                // unlike PauseMusic.
                musicPlayer.Position = TimeSpan.Zero;
            }
            catch (Exception ex)
            {
                AppendLauncherLog(ex);
            }
        }

        private void PlayNextMusicTrack()
        {
            if (musicTracks == null || musicTracks.Length == 0)
            {
                return;
            }
            OpenMusicTrack(currentMusicTrackIndex + 1);
            PlayMusic();
        }

        private void PlayPreviousMusicTrack()
        {
            if (musicTracks == null || musicTracks.Length == 0)
            {
                return;
            }
            OpenMusicTrack(currentMusicTrackIndex - 1);
            PlayMusic();
        }

        /// <summary>
        /// MediaEnded events raised during a track switch or after disposal are dropped. Calls from
        /// another thread are posted to the UI thread before the playlist advances.
        /// </summary>
        private void MusicPlayer_MediaEnded(object sender, EventArgs e)
        {
            if (musicChangingTrack || IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(HandleMusicTrackEnded));
                return;
            }

            HandleMusicTrackEnded();
        }

        private void HandleMusicTrackEnded()
        {
            if (musicTracks == null || musicTracks.Length == 0)
            {
                return;
            }

            // Only the last track with loop off stops playback. Every other case advances, and the
            // last track with loop on wraps to the first.
            if (currentMusicTrackIndex >= musicTracks.Length - 1 && !musicLoopEnabled)
            {
                StopMusic();
                return;
            }

            PlayNextMusicTrack();
        }

        private void ToggleMusicLoop()
        {
            musicLoopEnabled = !musicLoopEnabled;
            UpdateMusicLoopButtonVisual();
        }

        /// <summary>
        /// Swaps both the glyph and the accessible name, so the loop state is visible and can be
        /// read by accessibility tools.
        /// </summary>
        private void UpdateMusicLoopButtonVisual()
        {
            try
            {
                musicLoopButton.Image = LoadPlayerGlyph(musicLoopEnabled ? "player_loop.png" : "player_loop_off.png");
                musicLoopButton.AccessibleName = musicLoopEnabled ? "Loop playlist: on" : "Loop playlist: off";
            }
            catch (Exception ex)
            {
                AppendLauncherLog(ex);
            }
        }

        private void StopMusicPlayer()
        {
            StopMusicPlayer(true);
        }

        /// <summary>
        /// The MediaEnded handler is removed before Stop, so stopping cannot start the next track.
        /// Tracks are cleared so later play calls do nothing.
        /// </summary>
        private void StopMusicPlayer(bool deleteTempFiles)
        {
            try
            {
                if (musicPlayer != null)
                {
                    musicPlayer.MediaEnded -= MusicPlayer_MediaEnded;
                    musicPlayer.Stop();
                    musicPlayer.Close();
                    musicPlayer = null;
                }
            }
            catch
            {
            }
            musicTempDir = null;
            musicTracks = new string[0];
        }

        /// <summary>
        /// The Enabled flags are set to true; the cursor and skin show whether a click will do
        /// anything, as computed by IsButtonInteractive.
        /// </summary>
        private void UpdateButtonVisuals()
        {
            // Keep launcher buttons always enabled to avoid greyed-out Explorer skins.
            checkFilesButton.Enabled = true;
            cancelButton.Enabled = true;
            startButton.Enabled = true;
            closeButton.Enabled = true;
            bool checkInteractive = IsButtonInteractive(checkFilesButton);
            bool cancelInteractive = IsButtonInteractive(cancelButton);
            bool startInteractive = IsButtonInteractive(startButton);

            checkFilesButton.Cursor = checkInteractive ? Cursors.Hand : Cursors.Default;
            cancelButton.Cursor = cancelInteractive ? Cursors.Hand : Cursors.Default;
            startButton.Cursor = startInteractive ? Cursors.Hand : Cursors.Default;
            closeButton.Cursor = Cursors.Hand;

            SetButtonSkin(checkFilesButton, checkSkin, checkInteractive ? ButtonVisualState.Normal : ButtonVisualState.Disabled);
            SetButtonSkin(cancelButton, cancelSkin, cancelInteractive ? ButtonVisualState.Normal : ButtonVisualState.Disabled);
            SetButtonSkin(startButton, startSkin, startInteractive ? ButtonVisualState.Normal : ButtonVisualState.Disabled);
            SetButtonSkin(closeButton, closeSkin, ButtonVisualState.Normal);
        }

        /// <summary>
        /// Single source of truth for whether a click counts. Check and start need the update to be
        /// idle, cancel needs it running, and any other button, such as close, always counts.
        /// </summary>
        private bool IsButtonInteractive(Button button)
        {
            if (button == checkFilesButton)
            {
                return canCheckFiles && !running;
            }
            if (button == cancelButton)
            {
                return canCancelUpdate && running;
            }
            if (button == startButton)
            {
                return canStartGame && !running;
            }
            return true;
        }

        /// <summary>
        /// Any of the four images can be null when the asset is missing. SetButtonSkin falls back
        /// to the normal image in that case.
        /// </summary>
        private ButtonSkin LoadSkin(string normal, string hover, string pressed, string disabled)
        {
            return new ButtonSkin
            {
                Normal = LoadAssetImage(normal),
                Hover = LoadAssetImage(hover),
                Pressed = LoadAssetImage(pressed),
                Disabled = LoadAssetImage(disabled)
            };
        }

        /// <summary>
        /// Draws the main image, then the overlay stretched to the same size with its alpha
        /// multiplied by the opacity. With opacity 0.4, an opaque overlay pixel contributes 40
        /// percent over the main pixel.
        /// </summary>
        private static Bitmap BuildOverlayBackground(Image main, Image overlay, float overlayOpacity)
        {
            var merged = new Bitmap(main.Width, main.Height);
            using (Graphics g = Graphics.FromImage(merged))
            {
                g.DrawImage(main, 0, 0, main.Width, main.Height);
                ColorMatrix matrix = new ColorMatrix();
                matrix.Matrix00 = 1f;
                matrix.Matrix11 = 1f;
                matrix.Matrix22 = 1f;
                // Matrix33 scales the alpha channel while the other diagonal entries keep red,
                // green and blue unchanged.
                matrix.Matrix33 = overlayOpacity;
                matrix.Matrix44 = 1f;

                using (ImageAttributes attributes = new ImageAttributes())
                {
                    attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                    g.DrawImage(overlay, new Rectangle(0, 0, main.Width, main.Height), 0, 0, overlay.Width, overlay.Height, GraphicsUnit.Pixel, attributes);
                }
            }
            return merged;
        }

        /// <summary>
        /// Indexes every manifest resource whose name contains ".assets." by the text after that
        /// marker. A name ending in ".assets.old_ui.bg_main.bmp" is stored under
        /// "old_ui.bg_main.bmp". If two resources share a key, the first one listed wins.
        /// </summary>
        private static Dictionary<string, string> BuildEmbeddedResourceLookup()
        {
            Dictionary<string, string> lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] resources = assembly.GetManifestResourceNames();
            const string marker = ".assets.";
            foreach (string resource in resources)
            {
                if (string.IsNullOrWhiteSpace(resource))
                {
                    continue;
                }
                int markerIndex = resource.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (markerIndex < 0)
                {
                    continue;
                }
                int relativeStart = markerIndex + marker.Length;
                // Skips a name that ends with the marker and has nothing after it.
                if (relativeStart >= resource.Length)
                {
                    continue;
                }
                string relativePath = resource.Substring(relativeStart);
                if (!lookup.ContainsKey(relativePath))
                {
                    lookup.Add(relativePath, resource);
                }
            }
            return lookup;
        }

        /// <summary>
        /// Tries the embedded "old_ui" resource first, then the file under assets\old_ui. It
        /// returns null if neither exists.
        /// </summary>
        private Image LoadAssetImage(string fileName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = FindEmbeddedResourceName("old_ui", fileName);
            if (!string.IsNullOrWhiteSpace(resourceName))
            {
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        using (Image embedded = Image.FromStream(stream))
                        {
                            // Image.FromStream needs its stream to stay open for as long as the
                            // image is used. Copying into a new Bitmap lets the stream be disposed
                            // here.
                            return new Bitmap(embedded);
                        }
                    }
                }
            }

            string path = Path.Combine(oldUiAssetsDir, fileName);
            if (!File.Exists(path))
            {
                return null;
            }
            // Image.FromFile keeps the file locked while the image lives. The copy releases the
            // lock as soon as the using block ends.
            using (Image external = Image.FromFile(path))
            {
                return new Bitmap(external);
            }
        }

        /// <summary>
        /// Same lookup order as LoadAssetImage, but it uses the "player_ui" resources and the
        /// assets\player_ui folder.
        /// </summary>
        private Image LoadPlayerGlyph(string fileName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = FindEmbeddedResourceName("player_ui", fileName);
            if (!string.IsNullOrWhiteSpace(resourceName))
            {
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        using (Image embedded = Image.FromStream(stream))
                        {
                            return new Bitmap(embedded);
                        }
                    }
                }
            }

            string path = Path.Combine(playerUiAssetsDir, fileName);
            if (!File.Exists(path))
            {
                return null;
            }

            using (Image external = Image.FromFile(path))
            {
                return new Bitmap(external);
            }
        }

        /// <summary>
        /// Builds the "folder.file" key used by BuildEmbeddedResourceLookup. The match ignores
        /// case, so "Player_UI" and "player_ui" find the same resource.
        /// </summary>
        private string FindEmbeddedResourceName(string assetFolder, string fileName)
        {
            if (string.IsNullOrWhiteSpace(assetFolder) || string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            string relativePath = assetFolder + "." + fileName;
            string resourceName;
            if (embeddedResourceLookup == null)
            {
                return null;
            }
            return embeddedResourceLookup.TryGetValue(relativePath, out resourceName) ? resourceName : null;
        }

        /// <summary>
        /// Falls back to the normal image when the chosen state has no image. Pressed tries hover
        /// before normal. A null normal image leaves the button without an image.
        /// </summary>
        private void SetButtonSkin(Button button, ButtonSkin skin, ButtonVisualState state)
        {
            if (button == null || skin == null)
            {
                return;
            }

            if (state == ButtonVisualState.Disabled)
            {
                button.Image = skin.Disabled != null ? skin.Disabled : skin.Normal;
            }
            else if (state == ButtonVisualState.Hover)
            {
                button.Image = skin.Hover != null ? skin.Hover : skin.Normal;
            }
            else if (state == ButtonVisualState.Pressed)
            {
                button.Image = skin.Pressed != null ? skin.Pressed : (skin.Hover != null ? skin.Hover : skin.Normal);
            }
            else
            {
                button.Image = skin.Normal;
            }
        }

        /// <summary>
        /// Each BringToFront puts the control on top of those before it, so this list runs from
        /// back to front: video, banners, bars, labels, buttons, glyphs, and finally the close
        /// button.
        /// </summary>
        private void BringUiToFront()
        {
            if (videoOverlayHost != null)
            {
                videoOverlayHost.SendToBack();
            }
            bannerLeft.BringToFront();
            bannerRight.BringToFront();
            fileProgressBar.BringToFront();
            totalProgressBar.BringToFront();
            statusText.BringToFront();
            fileProgressText.BringToFront();
            totalProgressText.BringToFront();
            checkFilesButton.BringToFront();
            cancelButton.BringToFront();
            startButton.BringToFront();
            musicPreviousButton.BringToFront();
            musicStopButton.BringToFront();
            musicPlayButton.BringToFront();
            musicPauseButton.BringToFront();
            musicLoopButton.BringToFront();
            closeButton.BringToFront();
        }

        /// <summary>
        /// Integer percentage clamped to 0..100, and 0 when the total is zero or negative. Example:
        /// 3 of 8 gives 300 / 8 = 37, since the division truncates.
        /// </summary>
        private static int Percent(long value, long total)
        {
            if (total <= 0)
            {
                return 0;
            }
            int pct = (int)((value * 100L) / total);
            if (pct < 0) return 0;
            if (pct > 100) return 100;
            return pct;
        }

        /// <summary>
        /// Skips identical repeat calls, comparing the raw text (not the shortened text) and the
        /// error flag. An error and a normal message with the same text still repaint.
        /// </summary>
        private void SetStatus(string text, bool isError)
        {
            string raw = text ?? string.Empty;
            if (string.Equals(raw, lastStatusRawText, StringComparison.Ordinal) && isError == lastStatusIsError)
            {
                return;
            }
            lastStatusRawText = raw;
            lastStatusIsError = isError;
            statusText.Text = FitTextToStatusLabel(raw);
            statusText.ForeColor = isError
                ? Color.FromArgb(190, 72, 72)
                : Color.FromArgb(76, 129, 171);
        }

        /// <summary>
        /// Starts from the configured status rectangle and replaces each value that is out of range
        /// with its default. Allowed ranges are left 0..760, top 0..580, width 120..800 and height
        /// 12..60 for an 800x600 client area. It then shifts the rectangle back inside the window.
        /// Example: X 700 with width 430 becomes X 370.
        /// </summary>
        private Rectangle GetConfiguredStatusTextBounds()
        {
            int left = config.StatusTextX;
            int top = config.StatusTextY;
            int width = config.StatusTextWidth;
            int height = config.StatusTextHeight;

            if (left < 0 || left > ClientSize.Width - 40)
            {
                left = DefaultStatusTextX;
            }
            if (top < 0 || top > ClientSize.Height - 20)
            {
                top = DefaultStatusTextY;
            }
            if (width < 120 || width > ClientSize.Width)
            {
                width = DefaultStatusTextWidth;
            }
            if (height < 12 || height > 60)
            {
                height = DefaultStatusTextHeight;
            }

            if (left + width > ClientSize.Width)
            {
                left = Math.Max(0, ClientSize.Width - width);
            }
            if (top + height > ClientSize.Height)
            {
                top = Math.Max(0, ClientSize.Height - height);
            }

            return new Rectangle(left, top, width, height);
        }

        /// <summary>
        /// Returns the text if it fits. Otherwise it removes one character at a time and adds "..."
        /// until the result fits. The default label width of 430 leaves 424 pixels, and the width
        /// never goes below 40.
        /// </summary>
        private string FitTextToStatusLabel(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            int availableWidth = Math.Max(40, statusText.Width - 6);
            Size currentSize = TextRenderer.MeasureText(text, statusText.Font);
            if (currentSize.Width <= availableWidth)
            {
                return text;
            }

            string candidate = text;
            while (candidate.Length > 0)
            {
                candidate = candidate.Substring(0, candidate.Length - 1);
                string test = candidate + "...";
                Size testSize = TextRenderer.MeasureText(test, statusText.Font);
                if (testSize.Width <= availableWidth)
                {
                    return test;
                }
            }
            return "...";
        }

        /// <summary>
        /// Produces a one-line message for the status label: the outer and inner messages joined by
        /// " | ", line breaks turned into spaces, sensitive parts masked, and text past 120
        /// characters cut and followed by "...".
        /// </summary>
        private static string BuildShortErrorMessage(Exception ex)
        {
            if (ex == null)
            {
                return "Unknown failure.";
            }

            string message = ex.Message ?? ex.GetType().Name;
            Exception inner = ex.InnerException;
            if (inner != null && !string.IsNullOrWhiteSpace(inner.Message))
            {
                message = message + " | " + inner.Message;
            }

            message = message.Replace("\r", " ").Replace("\n", " ");
            message = SanitizeSensitiveNetworkInfo(message);
            if (message.Length > 120)
            {
                message = message.Substring(0, 120) + "...";
            }
            return message;
        }

        /// <summary>
        /// Appends a masked entry to launcher.log in the application folder: a timestamp, the
        /// exception type and message, the full exception text, the masked manifest URL and game
        /// root, and an 80-dash separator. A failure to write is ignored.
        /// </summary>
        private string AppendLauncherLog(Exception ex)
        {
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");
            try
            {
                string safeMessage = SanitizeSensitiveNetworkInfo(ex.Message ?? ex.GetType().Name);
                string safeStackTrace = SanitizeSensitiveNetworkInfo(ex.ToString());
                string text =
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + ex.GetType().Name + " | " + safeMessage +
                    Environment.NewLine +
                    safeStackTrace +
                    Environment.NewLine +
                    "manifestUrl=" + MaskManifestUrl(config?.ManifestUrl) +
                    Environment.NewLine +
                    "gameRoot=" + MaskGameRoot(gameRoot) +
                    Environment.NewLine +
                    new string('-', 80);
                File.AppendAllText(logPath, text + Environment.NewLine);
            }
            catch
            {
            }
            return logPath;
        }

        /// <summary>
        /// Masks URLs first, so an IP inside a URL is hidden along with it, then bare IPv4
        /// endpoints, then local paths. Example: "Could not find file 'C:\x\y.dat'." becomes "Could
        /// not find file '&lt;hidden-local-path&gt;", because the path pattern runs to the end of
        /// the line.
        /// </summary>
        private static string SanitizeSensitiveNetworkInfo(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text ?? string.Empty;
            }
            string masked = SensitiveUrlRegex.Replace(text, "<hidden-url>");
            masked = SensitiveIpv4Regex.Replace(masked, "<hidden-endpoint>");
            masked = SensitiveLocalPathRegex.Replace(masked, "<hidden-local-path>");
            return masked;
        }

        private static string MaskManifestUrl(string manifestUrl)
        {
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                return "(null)";
            }
            Uri uri;
            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out uri))
            {
                return "<hidden-url>";
            }
            string path = string.IsNullOrWhiteSpace(uri.AbsolutePath) ? "/" : uri.AbsolutePath;
            return uri.Scheme + "://<hidden-host>" + path;
        }

        private static string MaskGameRoot(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(null)";
            }
            return "<hidden-local-path>";
        }

        /// <summary>
        /// Proves the game folder can be written by creating and deleting a probe file. Any failure
        /// is logged and the user is told to run the launcher with administrator rights.
        /// </summary>
        private bool EnsureWritableGameRoot()
        {
            try
            {
                Directory.CreateDirectory(gameRoot);
                string probePath = Path.Combine(gameRoot, ".l2launcher_write_test.tmp");
                using (var fs = new FileStream(probePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                }
                File.Delete(probePath);
                return true;
            }
            catch (Exception ex)
            {
                AppendLauncherLog(ex);
                SetStatus("Open with administrator mode.", true);
                return false;
            }
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Cancelling the token lets a running update end through its own cancel path. Music and
        /// video stop with the delete option off, so the video file stays in the media cache for
        /// the next start.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Immediate visual close, then cleanup remaining managed objects.
            Hide();
            ShowInTaskbar = false;
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
            }
            StopMusicPlayer(false);
            StopVideoOverlay(false);
        }

        /// <summary>
        /// Plays the background video muted, behind all other controls, inside the viewport, scaled
        /// and centred. Opacity outside 0..1 becomes 0.5. Scale below 0.1 becomes 1 and scale above
        /// 2 becomes 2. Any failure is logged and the launcher runs without video.
        /// </summary>
        private void TryInitializeVideoOverlay()
        {
            if (!config.EnableVideoOverlay)
            {
                return;
            }

            try
            {
                Uri source = ResolveVideoOverlaySourceUri();
                if (source == null)
                {
                    return;
                }

                float opacity = config.VideoOverlayOpacity;
                if (opacity < 0f || opacity > 1f)
                {
                    opacity = 0.5f;
                }

                float scale = config.VideoOverlayScale;
                if (scale < 0.1f)
                {
                    scale = 1f;
                }
                else if (scale > 2f)
                {
                    scale = 2f;
                }

                Rectangle viewport = GetVideoOverlayViewport();
                // With the default 780x448 viewport and scale 0.5, the video is 390x224, placed at
                // (10 + 195, 37 + 112) = (205, 149).
                int overlayWidth = Math.Max(1, (int)Math.Round(viewport.Width * scale));
                int overlayHeight = Math.Max(1, (int)Math.Round(viewport.Height * scale));
                int left = viewport.X + (viewport.Width - overlayWidth) / 2;
                int top = viewport.Y + (viewport.Height - overlayHeight) / 2;

                // Manual load behaviour means playback starts only through the Play calls here.
                // Turning off focus and hit testing lets clicks and keys pass to the form.
                MediaElement media = new MediaElement
                {
                    LoadedBehavior = MediaState.Manual,
                    UnloadedBehavior = MediaState.Manual,
                    Stretch = Stretch.UniformToFill,
                    Opacity = opacity,
                    IsMuted = true,
                    Volume = 0d,
                    Focusable = false,
                    IsHitTestVisible = false
                };

                // Seeking back to zero and playing again on each MediaEnded makes the clip loop
                // without end.
                media.MediaEnded += (_, __) =>
                {
                    media.Position = TimeSpan.Zero;
                    media.Play();
                };

                media.Source = source;

                ElementHost host = new ElementHost
                {
                    Location = new Point(left, top),
                    Size = new Size(overlayWidth, overlayHeight),
                    BackColorTransparent = true,
                    BackColor = Color.Transparent,
                    TabStop = false,
                    Enabled = true,
                    Child = media
                };

                videoOverlayElement = media;
                videoOverlayHost = host;
                Controls.Add(host);
                host.SendToBack();
                media.Play();
            }
            catch (Exception ex)
            {
                AppendLauncherLog(ex);
            }
        }

        private void StopVideoOverlay()
        {
            StopVideoOverlay(true);
        }

        /// <summary>
        /// Stops playback, removes and disposes the WPF host, and deletes the cached video only
        /// when deleteTempFile is true. Each step has its own try, so a failure in one does not
        /// skip the others.
        /// </summary>
        private void StopVideoOverlay(bool deleteTempFile)
        {
            try
            {
                if (videoOverlayElement != null)
                {
                    videoOverlayElement.Stop();
                    videoOverlayElement.Source = null;
                }
            }
            catch
            {
            }

            try
            {
                if (videoOverlayHost != null)
                {
                    Controls.Remove(videoOverlayHost);
                    videoOverlayHost.Child = null;
                    videoOverlayHost.Dispose();
                    videoOverlayHost = null;
                }
            }
            catch
            {
            }

            videoOverlayElement = null;

            if (deleteTempFile)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(videoOverlayTempPath) && File.Exists(videoOverlayTempPath))
                    {
                        File.Delete(videoOverlayTempPath);
                    }
                }
                catch
                {
                }
            }
            videoOverlayTempPath = null;
        }

        /// <summary>
        /// Computes the area for video and banners: 10 pixels in from each side, 37 from the top,
        /// and 26 above the highest of the status label and the two bars. The defaults give (10,
        /// 37, 780, 448). The height never drops below 1.
        /// </summary>
        private Rectangle GetVideoOverlayViewport()
        {
            Rectangle statusBounds = GetConfiguredStatusTextBounds();
            int viewBottomLimit = Math.Min(statusBounds.Top, Math.Min(FileProgressBarLocation.Y, TotalProgressBarLocation.Y));
            int left = Math.Max(0, VideoOverlayInsetLeft);
            int right = Math.Max(0, VideoOverlayInsetRight);
            int top = Math.Max(0, VideoOverlayInsetTop);
            int bottom = Math.Max(top + 1, viewBottomLimit - VideoOverlayInsetBottom);
            int width = Math.Max(1, ClientSize.Width - left - right);
            int height = Math.Max(1, bottom - top);
            return new Rectangle(left, top, width, height);
        }

        /// <summary>
        /// Prefers BackgroundNew.mp4 under assets\old_ui, then the embedded copy written to the
        /// cache, and returns null when neither exists so no video is shown.
        /// </summary>
        private Uri ResolveVideoOverlaySourceUri()
        {
            string candidate = Path.Combine(oldUiAssetsDir, "BackgroundNew.mp4");
            if (File.Exists(candidate))
            {
                return new Uri(candidate, UriKind.Absolute);
            }

            string extracted = TryExtractEmbeddedVideoToTemp();
            if (!string.IsNullOrWhiteSpace(extracted))
            {
                return new Uri(extracted, UriKind.Absolute);
            }

            return null;
        }

        private string TryExtractEmbeddedVideoToTemp()
        {
            string resourceName = FindEmbeddedResourceName("old_ui", "BackgroundNew.mp4");
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                return null;
            }

            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    string outputDir = GetMediaCacheDirectory();
                    Directory.CreateDirectory(outputDir);
                    string outputPath = Path.Combine(outputDir, "BackgroundNew.mp4");
                    long expectedLength;
                    try
                    {
                        expectedLength = stream.Length;
                    }
                    catch
                    {
                        expectedLength = -1L;
                    }

                    // Rewrites the cached video when its size differs from the resource or the
                    // resource length is unknown. A file of matching length is reused as it is.
                    if (expectedLength <= 0 || !IsFileLengthMatch(outputPath, expectedLength))
                    {
                        using (FileStream output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            stream.CopyTo(output);
                        }
                    }
                    videoOverlayTempPath = outputPath;
                    return outputPath;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the per-user local application data folder, or the temp folder if that path is
        /// empty, so music and video share one cache that persists between runs.
        /// </summary>
        private static string GetMediaCacheDirectory()
        {
            string localRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localRoot))
            {
                localRoot = Path.GetTempPath();
            }
            return Path.Combine(localRoot, "PelmeTix", "media_cache");
        }

        /// <summary>
        /// A size-only check: equal length counts as a match, without comparing content. A missing
        /// file, a non-positive expected length or an IO error all count as a mismatch.
        /// </summary>
        private static bool IsFileLengthMatch(string filePath, long expectedLength)
        {
            try
            {
                if (expectedLength <= 0 || !File.Exists(filePath))
                {
                    return false;
                }
                FileInfo info = new FileInfo(filePath);
                return info.Length == expectedLength;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts only absolute URIs with an http or https scheme, ignoring case. Schemes such as
        /// file or mailto are rejected.
        /// </summary>
        private static bool TryGetSafeWebUrl(string rawUrl, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }
            Uri candidate;
            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out candidate))
            {
                return false;
            }

            bool isHttp = candidate.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
            bool isHttps = candidate.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            if (!isHttp && !isHttps)
            {
                return false;
            }

            uri = candidate;
            return true;
        }

        /// <summary>
        /// A left click in the top 32 pixels, outside the close button, is turned into a caption
        /// drag so the borderless window can be moved. Clicks on child controls go to those
        /// controls and never reach this handler.
        /// </summary>
        private void MainForm_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            if (e.Y > TopDragHeight)
            {
                return;
            }
            if (closeButton.Bounds.Contains(e.Location))
            {
                return;
            }
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        /// <summary>
        /// Flat progress bar that draws a centred fill over the slice of the form background behind
        /// it, which looks transparent on the skinned window.
        /// </summary>
        private sealed class BloodProgressBar : Control
        {
            private int value;

            public int Value
            {
                get { return value; }
                // Values are clamped to 0..100, so callers can pass out-of-range results. Repaints
                // happen only when the clamped value changes.
                set
                {
                    int clamped = value;
                    if (clamped < 0) clamped = 0;
                    if (clamped > 100) clamped = 100;
                    if (this.value == clamped)
                    {
                        return;
                    }
                    this.value = clamped;
                    Invalidate();
                }
            }

            public Color FillColor
            {
                get { return fillColor; }
                set
                {
                    if (fillColor == value)
                    {
                        return;
                    }
                    fillColor = value;
                    Invalidate();
                }
            }

            /// <summary>
            /// Initialised to the analysis colour, so a bar that never receives a colour still
            /// matches the first phase.
            /// </summary>
            private Color fillColor = AnalyzeBarColor;

            public BloodProgressBar()
            {
                SetStyle(ControlStyles.UserPaint |
                         ControlStyles.SupportsTransparentBackColor |
                         ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
                TabStop = false;
            }

            /// <summary>
            /// Copies the parent's background pixels at this control's own position, for example
            /// the 430x6 block at (127, 531) for the file bar. This gives the look of transparency
            /// without WinForms drawing the parent. Without a background image, the parent's colour
            /// is used.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                Control parent = Parent;
                if (parent != null && parent.BackgroundImage != null)
                {
                    e.Graphics.DrawImage(
                        parent.BackgroundImage,
                        new Rectangle(0, 0, Width, Height),
                        Left,
                        Top,
                        Width,
                        Height,
                        GraphicsUnit.Pixel);
                    return;
                }

                if (parent != null)
                {
                    using (SolidBrush brush = new SolidBrush(parent.BackColor))
                    {
                        e.Graphics.FillRectangle(brush, ClientRectangle);
                    }
                    return;
                }

                base.OnPaintBackground(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Rectangle rect = ClientRectangle;
                if (rect.Width <= 0 || rect.Height <= 0)
                {
                    return;
                }

                // A 430-pixel bar at 37 percent fills round(159.1) = 159 pixels. At 0 nothing is
                // drawn beyond the background.
                int fillWidth = (int)Math.Round(rect.Width * (value / 100.0));
                if (fillWidth <= 0)
                {
                    return;
                }

                // For the 6-pixel bars the fill is 4 pixels tall, starting at y 1, which leaves a
                // one-pixel edge above and below.
                int fillHeight = Math.Max(3, rect.Height - 2);
                int fillTop = rect.Y + ((rect.Height - fillHeight) / 2);
                Rectangle fillRect = new Rectangle(rect.X, fillTop, fillWidth, fillHeight);
                using (SolidBrush brush = new SolidBrush(fillColor))
                {
                    e.Graphics.FillRectangle(brush, fillRect);
                }
            }
        }

        /// <summary>
        /// Draws a banner image at an adjustable opacity over the copied form background, and keeps
        /// the URL that Banner_Click opens.
        /// </summary>
        private sealed class BannerImageControl : Control
        {
            private Image bannerImage;
            private float opacity = 1.0f;

            public string TargetUrl { get; set; }

            public Image BannerImage
            {
                get { return bannerImage; }
                set
                {
                    if (bannerImage == value)
                    {
                        return;
                    }
                    bannerImage = value;
                    Invalidate();
                }
            }

            public float Opacity
            {
                get { return opacity; }
                // Clamped to 0..1. Changes smaller than 0.001 are ignored to avoid repaints that
                // would change nothing visible.
                set
                {
                    float next = value;
                    if (next < 0f)
                    {
                        next = 0f;
                    }
                    else if (next > 1f)
                    {
                        next = 1f;
                    }

                    if (Math.Abs(opacity - next) < 0.001f)
                    {
                        return;
                    }

                    opacity = next;
                    Invalidate();
                }
            }

            public BannerImageControl()
            {
                SetStyle(ControlStyles.UserPaint |
                         ControlStyles.SupportsTransparentBackColor |
                         ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                Control parent = Parent;
                if (parent != null && parent.BackgroundImage != null)
                {
                    e.Graphics.DrawImage(
                        parent.BackgroundImage,
                        new Rectangle(0, 0, Width, Height),
                        Left,
                        Top,
                        Width,
                        Height,
                        GraphicsUnit.Pixel);
                    return;
                }
                base.OnPaintBackground(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                if (bannerImage == null)
                {
                    return;
                }

                Rectangle rect = ClientRectangle;
                if (rect.Width <= 0 || rect.Height <= 0)
                {
                    return;
                }

                // Near-full opacity takes the plain draw path and skips the colour-matrix pass.
                if (opacity >= 0.999f)
                {
                    e.Graphics.DrawImage(bannerImage, rect);
                    return;
                }

                // Scales only the alpha channel, as in BuildOverlayBackground. At 0.5, an opaque
                // banner pixel shows at half strength over the copied background.
                ColorMatrix matrix = new ColorMatrix();
                matrix.Matrix00 = 1f;
                matrix.Matrix11 = 1f;
                matrix.Matrix22 = 1f;
                matrix.Matrix33 = opacity;
                matrix.Matrix44 = 1f;

                using (ImageAttributes attributes = new ImageAttributes())
                {
                    attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                    e.Graphics.DrawImage(
                        bannerImage,
                        rect,
                        0,
                        0,
                        bannerImage.Width,
                        bannerImage.Height,
                        GraphicsUnit.Pixel,
                        attributes);
                }
            }
        }

        /// <summary>
        /// PictureBox that paints the form background behind itself, so glyph images with
        /// transparent areas blend with the window art.
        /// </summary>
        private sealed class PlayerGlyphButton : PictureBox
        {
            public PlayerGlyphButton()
            {
                SetStyle(ControlStyles.UserPaint |
                         ControlStyles.SupportsTransparentBackColor |
                         ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
                TabStop = false;
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                Control parent = Parent;
                if (parent != null && parent.BackgroundImage != null)
                {
                    e.Graphics.DrawImage(
                        parent.BackgroundImage,
                        new Rectangle(0, 0, Width, Height),
                        Left,
                        Top,
                        Width,
                        Height,
                        GraphicsUnit.Pixel);
                    return;
                }

                base.OnPaintBackground(e);
            }
        }

        /// <summary>
        /// Holds the images for the four button states. Any of them can be null when its asset was
        /// not found.
        /// </summary>
        private sealed class ButtonSkin
        {
            public Image Normal { get; set; }
            public Image Hover { get; set; }
            public Image Pressed { get; set; }
            public Image Disabled { get; set; }
        }

        /// <summary>
        /// Chosen by the mouse handlers and UpdateButtonVisuals. Disabled means the click will be
        /// ignored, not that the control is disabled.
        /// </summary>
        private enum ButtonVisualState
        {
            Disabled,
            Normal,
            Hover,
            Pressed
        }
    }
}
