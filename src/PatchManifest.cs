/*
 * Data shapes for the update flow. PatchManifest and PatchFileEntry are read from the remote JSON
 * manifest by their DataMember names. UpdatePlan collects the entries BuildPlanAsync decides to
 * fetch. UpdateProgress carries status from both the analyze and download phases to an optional
 * progress sink.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PelmeTix
{
    [DataContract]
    internal sealed class PatchManifest
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "baseUrl")]
        public string BaseUrl { get; set; }

        [DataMember(Name = "announcement")]
        public string Announcement { get; set; }

        [DataMember(Name = "launchExe")]
        public string LaunchExe { get; set; }

        [DataMember(Name = "launchArgs")]
        public string LaunchArgs { get; set; }

        /// <summary>
        /// The initializer runs only for objects built in code. DataContract deserialization does
        /// not run constructors, so a manifest without "files" comes back with null here, and
        /// LoadManifestAsync replaces it.
        /// </summary>
        [DataMember(Name = "files")]
        public List<PatchFileEntry> Files { get; set; } = new List<PatchFileEntry>();
    }

    [DataContract]
    internal sealed class PatchFileEntry
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }

        /// <summary>
        /// Expected byte length. A local file of any other length is queued for download, and a
        /// positive value must equal the downloaded byte count.
        /// </summary>
        [DataMember(Name = "size")]
        public long Size { get; set; }

        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }

        [DataMember(Name = "modifiedUtc")]
        public string ModifiedUtc { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }
    }

    internal sealed class UpdatePlan
    {
        /// <summary>
        /// Entries are kept in manifest order. TotalBytesToDownload sums their sizes, counting
        /// negative sizes as zero.
        /// </summary>
        public List<PatchFileEntry> FilesToDownload { get; } = new List<PatchFileEntry>();
        public long TotalBytesToDownload { get; set; }
        public int SkippedFileCount { get; set; }
    }

    internal sealed class UpdateProgress
    {
        public string CurrentFile { get; set; }
        public long CurrentFileReceived { get; set; }
        public long CurrentFileTotal { get; set; }
        /// <summary>
        /// Bytes of files already finished plus the bytes received so far for the current file.
        /// </summary>
        public long TotalReceived { get; set; }
        public long TotalToDownload { get; set; }
        public int CurrentIndex { get; set; }
        public int TotalFiles { get; set; }
        public string StatusText { get; set; }
    }
}
