/*
 * Extends IqApp with optional name, version, file name, size and native app id; each may be null.
 */
using System;

namespace Operations.ConnectIq
{
    public class IqAppDetails : IqApp
    {
        public string? Name { get; init; }
        public uint? Version { get; init; }
        public string? Filename { get; init; }
        public ulong? Filesize { get; init; }
        public uint? NativeAppId { get; init; }
    }
}
