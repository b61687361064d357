/*
 * Holds the launcher's settings as read from a JSON file, with built-in defaults for the look,
 * music and video values. Load combines a config path with the launcher folder and either returns
 * a fresh instance or deserializes the file. The defaults reach both paths through ApplyDefaults,
 * called once from the constructor and once from the OnDeserializing hook. ResolveGameRoot then
 * turns the gameRoot setting into a full folder path against the same base folder.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PelmeTix
{
    /// <summary>
    /// Only members marked DataMember are read or written, each under the camel-case key named in
    /// its attribute; JSON keys with no matching member are skipped by the serializer.
    /// </summary>
    [DataContract]
    internal sealed class LauncherConfig
    {
        [DataMember(Name = "manifestUrl")]
        public string ManifestUrl { get; set; }

        [DataMember(Name = "gameRoot")]
        public string GameRoot { get; set; }

        [DataMember(Name = "gameExe")]
        public string GameExe { get; set; }

        [DataMember(Name = "gameArgs")]
        public string GameArgs { get; set; }

        [DataMember(Name = "launcherTitle")]
        public string LauncherTitle { get; set; }

        /// <summary>
        /// ApplyDefaults does not set this, so a file without the key leaves it at 0. The same
        /// holds for every setting ApplyDefaults does not touch, such as the delay values, the
        /// banner offsets and links, and manifestUrl, which stays null.
        /// </summary>
        [DataMember(Name = "cpuCoreLimit")]
        public int CpuCoreLimit { get; set; }

        [DataMember(Name = "strictLocalHashCheck")]
        public bool StrictLocalHashCheck { get; set; }

        [DataMember(Name = "alwaysHashSystemFiles")]
        public bool AlwaysHashSystemFiles { get; set; }

        [DataMember(Name = "systemHashCheckDelayMs")]
        public int SystemHashCheckDelayMs { get; set; }

        [DataMember(Name = "downloadDelayMs")]
        public int DownloadDelayMs { get; set; }

        [DataMember(Name = "downloadProgressIntervalMs")]
        public int DownloadProgressIntervalMs { get; set; }

        [DataMember(Name = "useAltBackgroundOverlay")]
        public bool UseAltBackgroundOverlay { get; set; }

        [DataMember(Name = "altBackgroundOverlayOpacity")]
        public float AltBackgroundOverlayOpacity { get; set; }

        [DataMember(Name = "showBannerLeft")]
        public bool ShowBannerLeft { get; set; }

        [DataMember(Name = "showBannerRight")]
        public bool ShowBannerRight { get; set; }

        [DataMember(Name = "bannerLeftOpacity")]
        public float BannerLeftOpacity { get; set; }

        [DataMember(Name = "bannerRightOpacity")]
        public float BannerRightOpacity { get; set; }

        [DataMember(Name = "bannerLeftOffsetX")]
        public int BannerLeftOffsetX { get; set; }

        [DataMember(Name = "bannerLeftOffsetY")]
        public int BannerLeftOffsetY { get; set; }

        [DataMember(Name = "bannerRightOffsetX")]
        public int BannerRightOffsetX { get; set; }

        [DataMember(Name = "bannerRightOffsetY")]
        public int BannerRightOffsetY { get; set; }

        [DataMember(Name = "bannerLeftUrl")]
        public string BannerLeftUrl { get; set; }

        [DataMember(Name = "bannerRightUrl")]
        public string BannerRightUrl { get; set; }

        [DataMember(Name = "musicEnabled")]
        public bool MusicEnabled { get; set; }

        [DataMember(Name = "musicVolume")]
        public double MusicVolume { get; set; }

        [DataMember(Name = "statusTextX")]
        public int StatusTextX { get; set; }

        [DataMember(Name = "statusTextY")]
        public int StatusTextY { get; set; }

        [DataMember(Name = "statusTextWidth")]
        public int StatusTextWidth { get; set; }

        [DataMember(Name = "statusTextHeight")]
        public int StatusTextHeight { get; set; }

        [DataMember(Name = "enableVideoOverlay")]
        public bool EnableVideoOverlay { get; set; }

        [DataMember(Name = "videoOverlayOpacity")]
        public float VideoOverlayOpacity { get; set; }

        [DataMember(Name = "videoOverlayScale")]
        public float VideoOverlayScale { get; set; }

        public LauncherConfig()
        {
            ApplyDefaults();
        }

        /// <summary>
        /// A missing file gives the defaults. The serializer runs no constructor, so the defaults
        /// are set before it fills in the keys the file has.
        /// </summary>
        public static LauncherConfig Load(string configPath, string baseDir)
        {
            // If configPath is already absolute, Path.Combine returns it unchanged and baseDir
            // plays no part.
            string path = Path.Combine(baseDir, configPath);
            if (!File.Exists(path))
            {
                return new LauncherConfig();
            }

            using (FileStream stream = File.OpenRead(path))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LauncherConfig));
                // Malformed JSON makes ReadObject throw. Keys present in the file replace the
                // defaults and absent keys keep them; a JSON null for a string key leaves that
                // property null.
                return (LauncherConfig)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// An empty gameRoot is the launcher's folder, a relative one lies under it and an
        /// absolute one stays as it is.
        /// </summary>
        public string ResolveGameRoot(string baseDir)
        {
            // Whitespace-only values count as empty too.
            if (string.IsNullOrWhiteSpace(GameRoot))
            {
                return baseDir;
            }

            // GetFullPath folds any .. parts: with baseDir /opt/l, "game" gives /opt/l/game and
            // "../g" gives /opt/g, while an absolute value makes Path.Combine drop baseDir.
            return Path.GetFullPath(Path.Combine(baseDir, GameRoot));
        }

        /// <summary>
        /// Runs before the serializer assigns any member, so values found in the file land on top
        /// of the defaults. Without it, a loaded config would hold 0 or false wherever a key is
        /// missing, because deserialization skips the constructor.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            ApplyDefaults();
        }

        private void ApplyDefaults()
        {
            // Only the look, music, video and status-text values get defaults here; the status
            // text box is 430 by 16 at (127,511).
            AltBackgroundOverlayOpacity = 0.4f;
            BannerLeftOpacity = 1f;
            BannerRightOpacity = 1f;
            MusicEnabled = true;
            MusicVolume = 0.5d;
            StatusTextX = 127;
            StatusTextY = 511;
            StatusTextWidth = 430;
            StatusTextHeight = 16;
            EnableVideoOverlay = true;
            VideoOverlayOpacity = 0.5f;
            VideoOverlayScale = 1f;
        }
    }
}
