/*
 * MTP folder node that holds its children keyed by object id and a flag recording whether they
 * have been listed. A folder whose id equals its storage id gets an "s"-prefixed string id instead
 * of the base "o" form.
 */
using System.Collections.Generic;

namespace DeviceManagement.Mtp
{
    internal sealed class MtpFolder : MtpNode
    {
        public MtpFolder(uint id, string name, string path, uint storageId)
            : base(id, name, path, storageId)
        {
            Children = new Dictionary<uint, MtpNode>();
        }

        public Dictionary<uint, MtpNode> Children { get; }

        public bool Enumerated { get; set; }

        public override string GetStringId()
        {
            // Ids are rendered as uppercase hex, so Id and StorageId both 0x10001 give "s10001".
            if (Id == StorageId)
            {
                return "s" + Id.ToString("X");
            }

            return base.GetStringId();
        }
    }
}
