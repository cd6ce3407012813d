using System;

namespace DeviceManagement.Mtp.Music
{
    public interface IMediaItem
    {
        string Path { get; }

        /// <summary>
        /// Duration, IsPartOfCompilation and FileDate are nullable, so callers must handle absent
        /// values.
        /// </summary>
        TimeSpan? Duration { get; }

        string Title { get; }

        bool? IsPartOfCompilation { get; }

        DateTime? FileDate { get; }
    }
}
