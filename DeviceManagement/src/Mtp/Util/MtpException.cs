using System;

namespace DeviceManagement.Mtp.Util
{
    /// <summary>
    /// Exception raised for MTP errors.
    /// </summary>
    internal class MtpException : Exception
    {
        /// <summary>
        /// Raised for failures reported by the device or the protocol layer.
        /// </summary>
        public MtpException()
        {
        }

        public MtpException(string message)
            : base(message)
        {
        }
    }
}
