/*
 * Data shapes for system image upgrades that Newtonsoft.Json turns to and from JSON.
 * InstallImageRoot is serialized as the body of the install-image request. SystemImageRepoRoot
 * receives one page of a repository listing, and its data items are copied into SystemImageData's
 * update or image list, which SystemImageRoot wraps. The lowercase property names are written
 * unchanged as JSON keys when serializing.
 */
using System.Collections.Generic;

namespace Selmeria.Device.SystemUpgrade;

/// <summary>
/// Request body for PUT /api/v1/system/install-image, filled from the job's image name and approach
/// and serialized with indentation.
/// </summary>
public class InstallImageRoot {
    public string imageName { get; set; }
    public string approach { get; set; }
}

public class DataItem
{
    public string id { get; set; }
    public string softwareId { get; set; }
    public string softwareType { get; set; }
    public string softwareName { get; set; }
    public string displayName { get; set; }
    public string version { get; set; }
    public string buildNumber { get; set; }
    public string seriesId { get; set; }
    public string? seriesName { get; set; }
    public List<string> supportedSeries { get; set; }
    public List<string> supportedModel { get; set; }
    public List<string> supportedOS { get; set; }
    public string supportedCPU { get; set; }
    public List<string> releaseType { get; set; }
    public ReleaseNote releaseNote { get; set; }
    public string importance { get; set; }
    public string downloadUrl { get; set; }
    public string yamlUrl { get; set; }
    public string checksumUrl { get; set; }
    public string checksum { get; set; }
    public List<string> channel { get; set; }
    /// <summary>
    /// The size is an int, so a listing whose size is above Int32.MaxValue makes deserialization
    /// throw instead of truncating.
    /// </summary>
    public int size { get; set; }
    public string status { get; set; }
    public string? limitation { get; set; }
    /// <summary>
    /// Typed as object, so any JSON shape is accepted here without a schema and reaches callers as
    /// a Newtonsoft token or primitive.
    /// </summary>
    public object? dependency { get; set; }
    public string? publisher { get; set; }
    public string? unpublishedNote { get; set; }
    public string? latestReleaseAt { get; set; }
    public string? announcedPublishedAt { get; set; }
    public string? publishedAt { get; set; }
    public string? announcedUnpublishedAt { get; set; }
    public string? unpublishedAt { get; set; }
    public string createdAt { get; set; }
}

public class ReleaseNote
{
    public string fix { get; set; }
    public string? note { get; set; }
    public string risk { get; set; }
    public string change { get; set; }
    public string impact { get; set; }
    public string feature { get; set; }
    public string approach { get; set; }
    public string enhancement { get; set; }
    public string verification { get; set; }
}

/// <summary>
/// One page of the repository listing; the callers shown copy only data into SystemImageData.
/// </summary>
public class SystemImageRepoRoot {
    public int offset { get; set; }
    public int limit { get; set; }
    public List<DataItem> data { get; set; }
    public int count { get; set; }
}

/// <summary>
/// Both lists start null unless a PrepareTask allocates them, and a listing without a data field
/// sets them back to null.
/// </summary>
public class SystemImageData {
    public List<DataItem>? updateList { get; set; }
    public List<DataItem>? imageList { get; set; }
}

public class SystemImageRoot {
    public SystemImageData data { get; set; }
}
