using System;
using Utilities.Progress;

namespace Networking.DownloadManager;

/// <summary>
/// A file to fetch from Url into LocalPath; Size and Md5 (hex) are what it must turn out to be.
/// </summary>
public record Downloadable(Uri Url, long Size, string Md5, string LocalPath, ProgressReporter Progress);
