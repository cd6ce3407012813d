/*
 * Base for MTP tree nodes, holding an immutable id, name, path and storage id, with conversion
 * between numeric ids and prefixed hexadecimal string ids.
 */
using System;

namespace DeviceManagement.Mtp;

internal abstract class MtpNode
{
    protected MtpNode(uint id, string name, string path, uint storageId)
    {
        Id = id;
        Name = name;
        Path = path;
        StorageId = storageId;
    }

    public uint Id { get; }
    public string Name { get; }
    public string Path { get; }
    public uint StorageId { get; }

    public virtual string GetStringId()
    {
        return GetStringId(Id);
    }

    public static string GetStringId(uint id)
    {
        return "o" + id.ToString("X");
    }

    /// <summary>
    /// Drops the one-character prefix, whatever it is, and parses the rest as hex, so "o1F" and
    /// "s1F" both give 31.
    /// </summary>
    public static uint GetIntegerId(string id)
    {
        return Convert.ToUInt32(id.Substring(1), 16);
    }
}
