/*
 * Response shapes for a software repository listing and a .deb file pool. Repo nests the listing
 * types: RepoInfo is a paged envelope of RepoItem entries. Each RepoItem has a ReleaseNote and a
 * Dependency, which in turn nests ThingsPro edition and version constraints. DebPoolList pairs a
 * count with DebPoolFileData entries that record a use count for each .deb file. Only properties
 * are defined, and timestamps, checksums and URLs stay strings.
 */
namespace Selmeria.Utility
{
    // For Repo
    public class Repo
    {
        /// <summary>
        /// Every release-note section is a free-text string, and any of them may be null.
        /// </summary>
        public class ReleaseNote
        {
            public string fix { get; set; }
            public string note { get; set; }
            public string risk { get; set; }
            public string change { get; set; }
            public string impact { get; set; }
            public string feature { get; set; }
            public string approach { get; set; }
            public string enhancement { get; set; }
            public string verification { get; set; }
            public string newFeatures { get; set; }
            public string bugFixed { get; set; }
        }
        public class Dependency
        {
            /// <summary>
            /// Version and model constraints for the item itself; ThingsPro carries its own
            /// separate applicableVersion list.
            /// </summary>
            public List<string> applicableVersion { get; set; }
            public string minFirmwareVersion { get; set; }
            public List<string> applicableModel { get; set; }
            public ThingsPro thingspro { get; set; }
        }
        public class ThingsPro
        {
            public List<string> edition { get; set; }
            public List<string> applicableVersion { get; set; }
        }
        public class RepoItem
        {
            public string id { get; set; }
            public string softwareId { get; set; }
            public string softwareType { get; set; }
            public string softwareName { get; set; }
            public string displayName { get; set; }
            public string version { get; set; }
            public string buildNumber { get; set; }
            public string seriesId { get; set; }
            public string seriesName { get; set; }
            /// <summary>
            /// supportedSeries, supportedModel and supportedOS are lists, while supportedCPU is a
            /// single string.
            /// </summary>
            public List<string> supportedSeries { get; set; }
            public List<string> supportedModel { get; set; }
            public List<string> supportedOS { get; set; }
            public string supportedCPU { get; set; }
            public List<string> releaseType { get; set; }
            public ReleaseNote releaseNote { get; set; }
            public string importance { get; set; }
            public string downloadUrl { get; set; }
            public string firmwareVersion { get; set; }
            public string yamlUrl { get; set; }
            public string checksumUrl { get; set; }
            public string checksum { get; set; }
            public List<string> channel { get; set; }
            /// <summary>
            /// This is an int, so a size is limited to int.MaxValue (2,147,483,647).
            /// </summary>
            public int size { get; set; }
            public string status { get; set; }
            public string limitation { get; set; }
            public Dependency dependency { get; set; }
            public string publisher { get; set; }
            public string unpublishedNote { get; set; }
            public string latestReleaseAt { get; set; }
            public string announcedPublishedAt { get; set; }
            public string publishedAt { get; set; }
            public string announcedUnpublishedAt { get; set; }
            public string unpublishedAt { get; set; }
            public string createdAt { get; set; }
        }
        public class RepoInfo
        {
            /// <summary>
            /// count, offset and limit describe the page and data holds its items; nothing here
            /// ties count to data.Count.
            /// </summary>
            public int count { get; set; }
            public int offset { get; set; }
            public int limit { get; set; }
            public List<RepoItem> data { get; set; }
        }
    }

    public class DebPoolList
    {
        /// <summary>
        /// Independent of data.Count; no code here keeps the two in step.
        /// </summary>
        public int count { get; set; }
        public List<DebPoolFileData> data { get; set; }
    }
    public class DebPoolFileData
    {
        public int fileUseCount { get; set; }
        public string debFileName { get; set; }
    }
}
