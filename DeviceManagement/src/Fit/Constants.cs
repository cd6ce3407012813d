using System.Collections.Generic;

namespace DeviceManagement.Fit
{
    public static class Constants
    {
        /// <summary>
        /// The device file is FIT file type 1.
        /// </summary>
        public static IReadOnlyDictionary<FitDataType, FitDataTypeInfo> FitDataTypes { get; } =
            new Dictionary<FitDataType, FitDataTypeInfo> { [FitDataType.Device] = new("FIT_TYPE_1") };
    }
}
