/*
 * Entry point that parses the command line, loads the launcher configuration, optionally pins the
 * process to the lowest-numbered CPU cores, and then either runs one headless update pass or opens
 * the main window. The headless pass drives UpdateService in the order it needs: load the
 * manifest, build a plan against the local game root, then apply that plan, blocking on each task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace PelmeTix
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Set before any HttpClient request, so manifest and file downloads negotiate TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string configPath = Path.Combine(baseDir, "launcher.config.json");
            bool updateOnce = false;
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i] ?? string.Empty;
                    if (arg.Equals("--update-once", StringComparison.OrdinalIgnoreCase))
                    {
                        updateOnce = true;
                        continue;
                    }

                    // A trailing --config with no value is ignored, and if the option is given
                    // more than once the last one wins. Relative values resolve against the
                    // executable's directory, not the working directory: cfg\a.json becomes
                    // baseDir\cfg\a.json.
                    if (arg.Equals("--config", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    {
                        string cfgPath = args[i + 1];
                        // Skips the consumed value so it is not read as an option.
                        i++;
                        if (!Path.IsPathRooted(cfgPath))
                        {
                            cfgPath = Path.Combine(baseDir, cfgPath);
                        }

                        configPath = Path.GetFullPath(cfgPath);
                    }
                }
            }

            LauncherConfig config = LauncherConfig.Load(configPath, baseDir);
            // Applied before either mode, so the affinity covers the headless update as well as
            // the UI.
            ApplyCpuCoreLimit(config.CpuCoreLimit);
            if (updateOnce)
            {
                RunUpdateOnce(config, baseDir);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(config, baseDir));
        }

        private static void RunUpdateOnce(LauncherConfig config, string baseDir)
        {
            UpdateService updateService = new UpdateService();
            string gameRoot = config.ResolveGameRoot(baseDir);
            // Created up front so a fresh install starts from an existing root folder.
            Directory.CreateDirectory(gameRoot);

            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                CancellationToken token = cts.Token;
                // GetAwaiter().GetResult() blocks and rethrows the task's own exception rather
                // than an AggregateException, so any failure ends the run.
                PatchManifest manifest = updateService.LoadManifestAsync(config.ManifestUrl, token).GetAwaiter().GetResult();
                UpdatePlan plan = updateService.BuildPlanAsync(
                    manifest,
                    gameRoot,
                    null,
                    config.StrictLocalHashCheck,
                    config.AlwaysHashSystemFiles,
                    config.SystemHashCheckDelayMs,
                    token).GetAwaiter().GetResult();
                // Progress is null in both calls, so this mode reports nothing while it analyzes
                // or downloads.
                updateService.ApplyUpdatesAsync(
                    manifest,
                    plan,
                    gameRoot,
                    config.DownloadDelayMs,
                    config.DownloadProgressIntervalMs,
                    null,
                    token).GetAwaiter().GetResult();
            }
        }

        private static void ApplyCpuCoreLimit(int configuredLimit)
        {
            // Zero or a negative value means no limit.
            if (configuredLimit <= 0)
            {
                return;
            }

            // Any failure here is swallowed and leaves the process affinity as it was.
            try
            {
                int availableCores = Environment.ProcessorCount;
                int requestedCores = configuredLimit;
                if (requestedCores > availableCores)
                {
                    requestedCores = availableCores;
                }

                if (requestedCores <= 0)
                {
                    return;
                }

                // Limits the bit count so the mask stays positive and fits the pointer width. An
                // IntPtr built from a long above int range throws in a 32-bit process.
                int maxCores = IntPtr.Size == 8 ? 63 : 31;
                if (requestedCores > maxCores)
                {
                    requestedCores = maxCores;
                }

                // Sets the low requestedCores bits. A limit of 4 on an 8-core machine gives 0b1111
                // = 15, pinning the process to CPUs 0–3.
                long mask = 0;
                for (int index = 0; index < requestedCores; index++)
                {
                    mask |= (1L << index);
                }

                if (mask == 0)
                {
                    return;
                }

                using (Process process = Process.GetCurrentProcess())
                {
                    process.ProcessorAffinity = new IntPtr(mask);
                }
            }
            catch
            {
            }
        }
    }
}
