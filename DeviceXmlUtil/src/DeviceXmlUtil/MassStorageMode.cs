using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DeviceXmlUtil
{
    public class MassStorageMode
    {
        private IReadOnlyDictionary<string, DataType> _dataTypes;

        [XmlElement("DataType")]
        public List<DataType> DataTypeList { get; set; } = new();

        /// <summary>
        /// Built once from DataTypeList; a repeated name keeps its first data type.
        /// </summary>
        [XmlIgnore]
        public IReadOnlyDictionary<string, DataType> DataTypes =>
            _dataTypes ??= DataTypeList.DistinctBy(i => i.Name).ToDictionary(i => i.Name);

        [XmlElement("UpdateFile")]
        public List<UpdateFile> UpdateFiles { get; set; } = new();
    }
}
