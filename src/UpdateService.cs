/*
 * Downloads and applies game file patches described by a JSON manifest. LoadManifestAsync fetches
 * and deserializes the manifest. BuildPlanAsync compares each entry with the file under the game
 * root by size and, when asked, by SHA-256. ApplyUpdatesAsync streams each planned file to a
 * .download file, checks its size and hash, then swaps it into place through a .bak name. Every
 * manifest path goes through NormalizeRelativePath and ResolveTargetPathUnderRoot before it
 * touches disk, and every URL must be absolute http or https. One static HttpClient is shared by
 * all instances and calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelmeTix
{
    internal sealed class UpdateService
    {
        /// <summary>
        /// Shared by every instance and call, so connections are reused. The 20-minute timeout
        /// applies to each request made through it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(20)
        };

        public async Task<PatchManifest> LoadManifestAsync(string manifestUrl, CancellationToken cancellationToken)
        {
            // Blank input gets its own message here, before ParseSafeHttpUri checks the form and
            // scheme.
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                throw new InvalidOperationException("Manifest URL is empty.");
            }

            Uri manifestUri = ParseSafeHttpUri(manifestUrl, "manifestUrl");
            using (HttpResponseMessage response = await Http.GetAsync(manifestUri, cancellationToken).ConfigureAwait(false))
            {
                // A status outside 2xx throws HttpRequestException before any parsing.
                response.EnsureSuccessStatusCode();
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(PatchManifest));
                    // A null result becomes a SerializationException, so callers never receive a
                    // null manifest.
                    PatchManifest manifest = serializer.ReadObject(stream) as PatchManifest;
                    if (manifest == null)
                    {
                        throw new SerializationException("Invalid manifest format.");
                    }

                    if (manifest.Files == null)
                    {
                        manifest.Files = new List<PatchFileEntry>();
                    }

                    return manifest;
                }
            }
        }

        /// <summary>
        /// Decides which entries need downloading without changing any file. An entry is skipped
        /// only when a file exists at its resolved path with exactly entry.Size bytes and, if
        /// hashing applies and a sha256 is given, the same hash. Hashing applies to every entry
        /// when strictLocalHashCheck is set, or only to entries under system when
        /// alwaysHashSystemFiles is set. Null or blank-path entries count in neither total, while
        /// malformed paths throw and abort the whole plan.
        /// </summary>
        public async Task<UpdatePlan> BuildPlanAsync(
            PatchManifest manifest,
            string gameRoot,
            IProgress<UpdateProgress> progress,
            bool strictLocalHashCheck,
            bool alwaysHashSystemFiles,
            int systemHashCheckDelayMs,
            CancellationToken cancellationToken)
        {
            if (manifest == null)
            {
                throw new ArgumentNullException(nameof(manifest));
            }

            string normalizedRoot = NormalizeRootPath(gameRoot);
            UpdatePlan plan = new UpdatePlan();
            int totalFiles = manifest.Files != null ? manifest.Files.Count : 0;
            int analyzedIndex = 0;
            // Negative values count as no delay.
            int safeSystemHashCheckDelayMs = systemHashCheckDelayMs;
            if (safeSystemHashCheckDelayMs < 0)
            {
                safeSystemHashCheckDelayMs = 0;
            }

            foreach (PatchFileEntry entry in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Invalid entries are counted too, so progress indices line up with the manifest's
                // Files count.
                analyzedIndex++;
                if (entry == null || string.IsNullOrWhiteSpace(entry.Path))
                {
                    ReportAnalyzeProgress(progress, analyzedIndex, totalFiles, "(invalid)");
                    continue;
                }

                string relativePath = NormalizeRelativePath(entry.Path);
                string targetPath = ResolveTargetPathUnderRoot(normalizedRoot, relativePath);
                bool needsDownload = true;
                bool isSystemFile = IsSystemRelativePath(relativePath);
                // Example: with strict checking off and system hashing on, system\core.dll of
                // matching size is hashed, while data\map.bin of matching size is skipped on size
                // alone.
                bool shouldHashCheck = strictLocalHashCheck || (alwaysHashSystemFiles && isSystemFile);

                // A missing file or a length mismatch leaves needsDownload true and skips hashing.
                if (File.Exists(targetPath) && new FileInfo(targetPath).Length == entry.Size)
                {
                    needsDownload = false;
                    // An entry without sha256 is accepted on size alone, even when hashing was
                    // requested.
                    if (shouldHashCheck && !string.IsNullOrWhiteSpace(entry.Sha256))
                    {
                        string localHash = await ComputeSha256Async(targetPath, cancellationToken).ConfigureAwait(false);
                        needsDownload = !localHash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase);
                        // The pause follows only an actual hash of a system file.
                        if (isSystemFile && safeSystemHashCheckDelayMs > 0)
                        {
                            await Task.Delay(safeSystemHashCheckDelayMs, cancellationToken).ConfigureAwait(false);
                        }
                    }
                }

                if (needsDownload)
                {
                    plan.FilesToDownload.Add(entry);
                    // Negative sizes add nothing, so the total never shrinks.
                    plan.TotalBytesToDownload += Math.Max(0, entry.Size);
                }
                else
                {
                    plan.SkippedFileCount++;
                }

                ReportAnalyzeProgress(progress, analyzedIndex, totalFiles, relativePath);
            }

            // A final report with CurrentIndex equal to TotalFiles marks the analyze phase as
            // complete.
            if (progress != null)
            {
                progress.Report(new UpdateProgress
                {
                    CurrentIndex = totalFiles,
                    TotalFiles = totalFiles,
                    StatusText = "Analyze done. Files to update: " + plan.FilesToDownload.Count
                });
            }

            return plan;
        }

        /// <summary>
        /// Downloads only plan.FilesToDownload, in order, and stops at the first failure by
        /// rethrowing it. Files finished before that failure stay replaced. The manifest is used
        /// only to resolve URLs. Paths are resolved again here, so gameRoot should be the root the
        /// plan was built against.
        /// </summary>
        public async Task ApplyUpdatesAsync(
            PatchManifest manifest,
            UpdatePlan plan,
            string gameRoot,
            int perFileDelayMs,
            int progressReportIntervalMs,
            IProgress<UpdateProgress> progress,
            CancellationToken cancellationToken)
        {
            if (manifest == null)
            {
                throw new ArgumentNullException(nameof(manifest));
            }

            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            string normalizedRoot = NormalizeRootPath(gameRoot);
            long totalReceived = 0;
            int totalFiles = plan.FilesToDownload.Count;
            // Intervals below 50 ms are raised to 50; for example, 10 becomes 50. This limits how
            // often a single file reports progress.
            int clampedProgressIntervalMs = progressReportIntervalMs;
            if (clampedProgressIntervalMs < 50)
            {
                clampedProgressIntervalMs = 50;
            }

            for (int index = 0; index < totalFiles; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PatchFileEntry entry = plan.FilesToDownload[index];
                string relativePath = NormalizeRelativePath(entry.Path);
                string targetPath = ResolveTargetPathUnderRoot(normalizedRoot, relativePath);
                // Data is written beside the target first, so an interrupted download never leaves
                // a partial file under the real name.
                string tempPath = targetPath + ".download";
                string backupPath = targetPath + ".bak";
                long currentFileReceived = 0;
                // A size of zero or less becomes 1, so the first received chunk meets
                // currentFileReceived >= currentFileSize and triggers a report.
                long currentFileSize = entry.Size > 0 ? entry.Size : 1;
                // Differences between TickCount values stay correct across its wraparound, because
                // the subtraction is done in unchecked int arithmetic.
                int lastProgressTick = Environment.TickCount;

                string dir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string fileUrl = ResolveFileUrl(manifest, entry);
                try
                {
                    // ResponseHeadersRead returns once the headers arrive, so the body streams to
                    // disk in 81920-byte chunks instead of being buffered whole in memory.
                    using (HttpResponseMessage response = await Http.GetAsync(
                        fileUrl,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        using (Stream responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream fileStream = new FileStream(
                            tempPath,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None,
                            81920,
                            true))
                        {
                            byte[] buffer = new byte[81920];
                            int read;
                            while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                                currentFileReceived += read;
                                int nowTick = Environment.TickCount;
                                // Reports when the expected size is reached or the interval has
                                // passed, so a file that arrives quickly may produce only one
                                // report, at its end.
                                if (currentFileReceived >= currentFileSize || (nowTick - lastProgressTick) >= clampedProgressIntervalMs)
                                {
                                    lastProgressTick = nowTick;
                                    if (progress != null)
                                    {
                                        progress.Report(new UpdateProgress
                                        {
                                            CurrentFile = relativePath,
                                            CurrentFileReceived = currentFileReceived,
                                            CurrentFileTotal = currentFileSize,
                                            TotalReceived = totalReceived + currentFileReceived,
                                            TotalToDownload = plan.TotalBytesToDownload,
                                            CurrentIndex = index + 1,
                                            TotalFiles = totalFiles,
                                            StatusText = "Downloading " + relativePath
                                        });
                                    }
                                }
                            }
                        }
                    }

                    // A zero or negative size skips this check; the hash check below still runs.
                    if (entry.Size > 0 && currentFileReceived != entry.Size)
                    {
                        throw new InvalidDataException("File size mismatch for " + relativePath);
                    }

                    string hash = await ComputeSha256Async(tempPath, cancellationToken).ConfigureAwait(false);
                    // The hash is taken over the finished temp file after its stream has closed
                    // and is compared with the manifest value, ignoring case.
                    if (!hash.Equals(entry.Sha256 ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("SHA-256 mismatch for " + relativePath);
                    }

                    // File.Move does not overwrite. A stale .bak is therefore removed and the
                    // current file moved aside before the temp file takes the target name.
                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }

                    if (File.Exists(targetPath))
                    {
                        File.Move(targetPath, backupPath);
                    }

                    File.Move(tempPath, targetPath);
                    // The backup exists only for the moment of the swap and is deleted once the
                    // new file is in place.
                    SafeDelete(backupPath);

                    // Runs after the move so the timestamp lands on the final file. A parse or I/O
                    // failure leaves the file's current time.
                    TryApplyModifiedUtc(targetPath, entry.ModifiedUtc);

                    // Only completed files add to the running total used by later reports.
                    totalReceived += currentFileReceived;
                    if (progress != null)
                    {
                        progress.Report(new UpdateProgress
                        {
                            CurrentFile = relativePath,
                            CurrentFileReceived = currentFileSize,
                            CurrentFileTotal = currentFileSize,
                            TotalReceived = totalReceived,
                            TotalToDownload = plan.TotalBytesToDownload,
                            CurrentIndex = index + 1,
                            TotalFiles = totalFiles,
                            StatusText = "Updated " + relativePath
                        });
                    }

                    if (perFileDelayMs > 0)
                    {
                        await Task.Delay(perFileDelayMs, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch
                {
                    // Any failure, cancellation included, removes the partial temp file and
                    // rethrows the original exception.
                    SafeDelete(tempPath);
                    throw;
                }
            }
        }

        /// <summary>
        /// Turns a manifest path into a relative path that uses the platform separator, or throws.
        /// For example, " /data\maps/a.bin " becomes data\maps\a.bin on Windows after trimming,
        /// unifying slashes and dropping the leading separator.
        /// </summary>
        private static string NormalizeRelativePath(string path)
        {
            string normalized = (path ?? string.Empty)
                .Trim()
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
            // Leading separators are stripped rather than rejected, so /data/x is treated as
            // data/x.
            while (normalized.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                normalized = normalized.Substring(1);
            }

            if (string.IsNullOrWhiteSpace(normalized))
            {
                throw new InvalidDataException("Invalid file path in manifest.");
            }

            if (Path.IsPathRooted(normalized))
            {
                throw new InvalidDataException("Rooted paths are not allowed in manifest: " + path);
            }

            // A colon is refused anywhere in the path, e.g. a:b.
            if (normalized.IndexOf(':') >= 0)
            {
                throw new InvalidDataException("Invalid ':' character in manifest path: " + path);
            }

            if (HasTraversalSegment(normalized))
            {
                throw new InvalidDataException("Path traversal detected in manifest path: " + path);
            }

            return normalized;
        }

        /// <summary>
        /// Only segments that are exactly . or .. count, so names such as ..data pass.
        /// ResolveTargetPathUnderRoot still checks the final location.
        /// </summary>
        private static bool HasTraversalSegment(string normalizedRelativePath)
        {
            string[] parts = normalizedRelativePath.Split(new[] { Path.DirectorySeparatorChar });
            for (int index = 0; index < parts.Length; index++)
            {
                if (parts[index] == "." || parts[index] == "..")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches system itself or anything beneath it, ignoring case: System\x.dll matches, but
        /// systemx\a does not.
        /// </summary>
        private static bool IsSystemRelativePath(string normalizedRelativePath)
        {
            if (string.IsNullOrWhiteSpace(normalizedRelativePath))
            {
                return false;
            }

            string prefix = "system" + Path.DirectorySeparatorChar;
            return normalizedRelativePath.Equals("system", StringComparison.OrdinalIgnoreCase)
                || normalizedRelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// entry.Url is used when present; otherwise the entry path is joined to baseUrl.
        /// </summary>
        private static string ResolveFileUrl(PatchManifest manifest, PatchFileEntry entry)
        {
            if (!string.IsNullOrWhiteSpace(entry.Url))
            {
                return ParseSafeHttpUri(entry.Url, "file.url").ToString();
            }

            if (string.IsNullOrWhiteSpace(manifest.BaseUrl))
            {
                throw new InvalidOperationException("Manifest baseUrl is missing.");
            }

            // The trailing slash makes Uri append rather than replace. A base path ending in
            // /patch, joined to a/b, gives /patch/a/b. Without the slash, the segment patch would
            // be dropped and the result would end in /a/b.
            Uri baseUri = ParseSafeHttpUri(EnsureTrailingSlash(manifest.BaseUrl), "baseUrl");
            // Backslashes become forward slashes and leading slashes are trimmed, because a
            // leading / would resolve from the host root and drop the base path.
            string normalizedPath = (entry.Path ?? string.Empty).Replace('\\', '/').TrimStart('/');
            Uri fileUri = new Uri(baseUri, normalizedPath);
            return fileUri.ToString();
        }

        private static string EnsureTrailingSlash(string url)
        {
            if (!url.EndsWith("/", StringComparison.Ordinal))
            {
                return url + "/";
            }

            return url;
        }

        /// <summary>
        /// Reads the file in 81920-byte chunks and feeds each to TransformBlock, then finishes with
        /// an empty TransformFinalBlock. Returns the digest as lowercase hex. FileShare.Read lets
        /// other readers open the file meanwhile.
        /// </summary>
        private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
        {
            using (FileStream stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }

                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return BytesToHex(sha.Hash);
            }
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so a 32-byte SHA-256 digest yields 64
        /// characters.
        /// </summary>
        private static string BytesToHex(byte[] hash)
        {
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
            {
                builder.Append(hash[i].ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns false for blank or unparsable text. The first parse keeps the zone: a trailing Z
        /// gives Utc, an offset gives Local time, and no zone gives Unspecified.
        /// </summary>
        private static bool TryParseManifestModifiedUtc(string manifestModifiedUtc, out DateTime utc)
        {
            utc = default(DateTime);
            if (string.IsNullOrWhiteSpace(manifestModifiedUtc))
            {
                return false;
            }

            DateTime parsed;
            if (!DateTime.TryParse(manifestModifiedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                // The fallback parse treats text without a zone as UTC and adjusts the result to
                // UTC.
                if (!DateTime.TryParse(
                    manifestModifiedUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out parsed))
                {
                    return false;
                }
            }

            // Local results are converted to UTC. Utc and Unspecified values are only relabeled as
            // UTC, so a time without a zone is read as UTC unchanged.
            utc = parsed.Kind == DateTimeKind.Local ? parsed.ToUniversalTime() : DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            return true;
        }

        /// <summary>
        /// Ignores every failure, so a timestamp problem never fails a file that has already been
        /// applied.
        /// </summary>
        private static void TryApplyModifiedUtc(string filePath, string manifestModifiedUtc)
        {
            DateTime targetUtc;
            if (!TryParseManifestModifiedUtc(manifestModifiedUtc, out targetUtc))
            {
                return;
            }

            try
            {
                File.SetLastWriteTimeUtc(filePath, targetUtc);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Swallows errors so that a failed delete inside a catch block does not replace the
        /// exception being rethrown.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Limits analyze reports to the first entry, every 20th entry and the last one. For
        /// example, 45 files report at 1, 20, 40 and 45.
        /// </summary>
        private static void ReportAnalyzeProgress(IProgress<UpdateProgress> progress, int currentIndex, int totalFiles, string currentFile)
        {
            if (progress == null)
            {
                return;
            }

            if (currentIndex != 1 && (currentIndex % 20) != 0 && currentIndex != totalFiles)
            {
                return;
            }

            progress.Report(new UpdateProgress
            {
                CurrentIndex = currentIndex,
                TotalFiles = totalFiles,
                StatusText = "Analyzing " + currentIndex + "/" + totalFiles + ": " + currentFile
            });
        }

        /// <summary>
        /// Resolves a relative root against the current directory and ensures a trailing separator,
        /// which ResolveTargetPathUnderRoot relies on.
        /// </summary>
        private static string NormalizeRootPath(string rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                throw new InvalidOperationException("Game root path is empty.");
            }

            string fullPath = Path.GetFullPath(rootPath);
            if (!fullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                fullPath += Path.DirectorySeparatorChar;
            }

            return fullPath;
        }

        /// <summary>
        /// The root ends with a separator, so for root C:\game\ the prefix test accepts
        /// C:\game\a.txt but refuses C:\gamex\a.txt. The comparison ignores case.
        /// </summary>
        private static string ResolveTargetPathUnderRoot(string normalizedRootPath, string relativePath)
        {
            string combined = Path.GetFullPath(Path.Combine(normalizedRootPath, relativePath));
            if (!combined.StartsWith(normalizedRootPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Manifest path escapes gameRoot: " + relativePath);
            }

            return combined;
        }

        /// <summary>
        /// Trims the input, requires an absolute URI and accepts only http or https, so a file: or
        /// ftp: URI is rejected. The error message names fieldName.
        /// </summary>
        private static Uri ParseSafeHttpUri(string rawUrl, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                throw new InvalidOperationException(fieldName + " is empty.");
            }

            Uri uri;
            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out uri))
            {
                throw new InvalidOperationException("Invalid URL in " + fieldName + ": " + rawUrl);
            }

            bool isHttp = uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
            bool isHttps = uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            if (!isHttp && !isHttps)
            {
                throw new InvalidOperationException("Only http/https URLs are allowed in " + fieldName + ".");
            }

            return uri;
        }
    }
}
