/*
 * Reads a device's capability FIT file and turns it into settings, update-file, battery and menu
 * data plus an XML device description. Both public constructors decode the stream with the FIT
 * SDK's Decode and MesgBroadcaster. A first read collects only per-message limits, and a second
 * read runs the remaining handlers, which fill shared lists and dictionaries. FormatSettingsMenu
 * then links the collected menu groups and items into a tree. CreateXmlDevice writes the collected
 * data types and update files as XML and deserializes that XML into an XmlDevice.
 */
using Dynastream.Fit;
using Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DeviceManagement.Ant
{
    /// <summary>
    /// Holds the results of one parse. Every public property is filled during construction, so an
    /// instance is read-only once built; a failed parse leaves SettingsMenu and XmlDevice null and
    /// the flags false.
    /// </summary>
    internal class DeviceFitParser
    {
        /// <summary>
        /// Message numbers that GetFitSettingType turns into bikelight settings; they have no named
        /// MesgNum value here.
        /// </summary>
        private const ushort BikelightAutoSettingsMesgNum = 179;
        private const ushort BikelightButtonSettingsMesgNum = 180;
        private const ushort BikelightControllerSettingsMesgNum = 181;

        private readonly uint _unitId;
        private readonly string _model;
        /// <summary>
        /// True only for the stream constructor. It decides whether a WiFi data type is added and
        /// whether XML paths use the data type name.
        /// </summary>
        private readonly bool _isAnt;

        /// <summary>
        /// Set only when a software message's part number equals SoftwarePartNumber. It takes
        /// priority over _fileCreatorSoftwareVersion in SoftwareVersionString.
        /// </summary>
        private Version _softwareVersion;
        private ushort? _fileCreatorSoftwareVersion;

        /// <summary>
        /// Opens the file at path and disposes it once parsing ends. _isAnt stays false, so XML
        /// paths come from each file location.
        /// </summary>
        public DeviceFitParser(uint unitId, string model, string path) : this(unitId, model)
        {
            using (var fitFile = System.IO.File.OpenRead(path))
            {
                ParseFitFile(fitFile);
            }
        }

        /// <summary>
        /// The caller keeps ownership of stream; it is read but not disposed here.
        /// </summary>
        public DeviceFitParser(IAntDevice antDevice, Stream stream) : this(antDevice.UnitId, antDevice.Model)
        {
            // Must be set before ParseFitFile, because OnCapabilitiesMesg and CreateXmlDevice read
            // it while parsing.
            _isAnt = true;
            ParseFitFile(stream);
        }

        /// <summary>
        /// Field initializers run before any constructor body, so these collections exist by the
        /// time ParseFitFile's handlers fill them.
        /// </summary>
        public List<DeviceFitSetting> SupportedSettings { get; } = new List<DeviceFitSetting>();
        public List<DeviceXmlUtil.UpdateFile> UpdateFiles { get; } = new List<DeviceXmlUtil.UpdateFile>();
        private readonly List<DeviceXmlUtil.DataType> _dataTypes = new List<DeviceXmlUtil.DataType>();
        private readonly List<SettingsMenuGroup> _settingsMenuGroups = new List<SettingsMenuGroup>();
        private readonly List<SettingsMenuItem> _settingsMenuItems = new List<SettingsMenuItem>();
        /// <summary>
        /// The same dictionary instances are stored by reference in data type extensions by
        /// OnFileCapabilitiesMesg, so keys added to them later still reach the XML.
        /// </summary>
        private readonly Dictionary<string, string> _workoutLimits = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _courseLimits = new Dictionary<string, string>();

        /// <summary>
        /// Shared by both public constructors; it runs before their bodies and stores the identity
        /// written into the XML.
        /// </summary>
        private DeviceFitParser(uint unitId, string model)
        {
            _unitId = unitId;
            _model = model;
        }

        public ushort ManufacturerID { get; private set; }
        public ushort DeviceType { get; private set; }
        public string SoftwarePartNumber { get; private set; }
        /// <summary>
        /// These flags are only ever set to true from bits of the connectivity field or from HRM
        /// and WiFi messages; nothing resets them.
        /// </summary>
        public bool RequiresExplicitFileDelete { get; private set; }
        public bool IsSetupIncomplete { get; private set; }
        public bool HasHeartRateMonitor { get; private set; }
        public bool IsWifiSupported { get; private set; }
        public bool IsWifiVerificationSupported { get; private set; }
        /// <summary>
        /// Keeps its default unless a device info message carries a value defined in BatteryStatus.
        /// </summary>
        public BatteryStatus BatteryStatus { get; private set; }
        /// <summary>
        /// Null when the file has no menu groups or items, or when parsing failed.
        /// </summary>
        public FitMenuGroup SettingsMenu { get; private set; }
        public DeviceXmlUtil.XmlDevice XmlDevice { get; private set; }

        /// <summary>
        /// Joins the major version with the minor padded to two digits, so version 2.5 gives "205"
        /// and 3.12 gives "312". Without a matching software message it falls back to the file
        /// creator version, or "0" if that is also missing.
        /// </summary>
        private string SoftwareVersionString
        {
            get
            {
                if (_softwareVersion != null)
                {
                    return $"{_softwareVersion.Major}{_softwareVersion.Minor:D2}";
                }

                return $"{_fileCreatorSoftwareVersion ?? 0}";
            }
        }

        /// <summary>
        /// Decodes the stream twice. The first Read registers only the message capabilities
        /// handler, so course and workout limits are complete before file capabilities messages
        /// attach those limit dictionaries in the second Read. Menu and XML building run only when
        /// the integrity check passed and both reads finished.
        /// </summary>
        private void ParseFitFile(Stream fitSource)
        {
            var decode = new Decode();
            var broadcaster = new MesgBroadcaster();

            // The broadcaster turns raw decoded messages into typed events, so each handler below
            // receives a message that can be cast to its specific type.
            decode.MesgEvent += broadcaster.OnMesg;
            decode.MesgDefinitionEvent += broadcaster.OnMesgDefinition;

            try
            {
                // The short-circuit skips CheckIntegrity when the stream is not recognized as FIT.
                var integrity = decode.IsFIT(fitSource) && decode.CheckIntegrity(fitSource);
                if (integrity)
                {
                    broadcaster.MesgCapabilitiesMesgEvent += OnMesgCapabilitiesMesg;
                    decode.Read(fitSource);
                    // Unhooked so the second read does not store the same limits again.
                    broadcaster.MesgCapabilitiesMesgEvent -= OnMesgCapabilitiesMesg;
                    broadcaster.FieldCapabilitiesMesgEvent += OnFieldCapabilitiesMesg;
                    broadcaster.MenuGroupMesgEvent += OnMenuGroupMesg;
                    broadcaster.MenuItemMesgEvent += OnMenuItemMesg;
                    broadcaster.FileIdMesgEvent += OnFileIDMesg;
                    broadcaster.SoftwareMesgEvent += OnSoftwareMesg;
                    broadcaster.FileCapabilitiesMesgEvent += OnFileCapabilitiesMesg;
                    broadcaster.CapabilitiesMesgEvent += OnCapabilitiesMesg;
                    broadcaster.HrmProfileMesgEvent += OnHrmProfileMesg;
                    broadcaster.FileCreatorMesgEvent += OnFileCreatorMesg;
                    broadcaster.DeviceInfoMesgEvent += OnDeviceInfoMesgEvent;

                    decode.Read(fitSource);

                    // Both builders depend on everything the second read collected, so they must
                    // run after it.
                    SettingsMenu = FormatSettingsMenu();
                    XmlDevice = CreateXmlDevice();
                }
                else
                {
                    Log.Warning("Device FIT File Integrity Check Failed");
                }
            }
            catch (FitException ex)
            {
                // Only FitException is caught and logged; other exceptions leave the constructor.
                // After a caught failure, properties keep whatever the handlers had set before the
                // error.
                Log.Warning("DeviceFitParser failed to parse fit file.", ex);
            }
        }

        /// <summary>
        /// Records the manufacturer and product, using 0 when a field is absent.
        /// </summary>
        private void OnFileIDMesg(object sender, MesgEventArgs e)
        {
            var mesg = (FileIdMesg)e.mesg;
            ManufacturerID = mesg.GetManufacturer() ?? 0;
            DeviceType = mesg.GetProduct() ?? 0;
            // A product of ushort.MaxValue leaves SoftwarePartNumber null. Any other product is
            // padded to four digits, so product 42 gives "006-B0042-00".
            if (DeviceType != ushort.MaxValue)
            {
                SoftwarePartNumber = $"006-B{DeviceType:D4}-00";
            }
        }

        /// <summary>
        /// Reads WiFi support and three connectivity bits. Each bit only ever sets its flag to
        /// true, so later messages cannot clear it.
        /// </summary>
        private void OnCapabilitiesMesg(object sender, MesgEventArgs e)
        {
            var mesg = (CapabilitiesMesg)e.mesg;
            if (mesg.GetWifiSupported() == Bool.True)
            {
                IsWifiSupported = true;
                // The name check keeps a repeated capabilities message from adding a second WiFi
                // data type. The WiFi data type is added only for ANT-sourced parses.
                if (_isAnt && _dataTypes.All(i => i.Name != "WiFiConfiguration"))
                {
                    var wifiFile = new DeviceXmlUtil.DataType.FileLocation("WiFiConfiguration")
                    {
                        FileExtension = "BIN",
                        BaseName = "OUT"
                    };

                    DeviceXmlUtil.DataType.File[] files = { new DeviceXmlUtil.DataType.File("WIFI", wifiFile, DeviceXmlUtil.TransferDirection.InputOutput) };
                    _dataTypes.Add(new DeviceXmlUtil.DataType("WiFiConfiguration", files, null));
                }
            }

            // A missing connectivity field ends the handler here; the WiFi flag above is already
            // handled.
            var connectivity = mesg.GetConnectivitySupported();
            if (connectivity == null)
            {
                return;
            }

            if ((connectivity.Value & 0x00000400) != 0)
            {
                RequiresExplicitFileDelete = true;
            }

            if ((connectivity.Value & 0x00000800) != 0)
            {
                IsSetupIncomplete = true;
            }

            if ((connectivity.Value & 0x02000000) != 0)
            {
                IsWifiVerificationSupported = true;
            }
        }

        /// <summary>
        /// Runs only during the first read. It stores per-file message limits as strings keyed by
        /// XML element name; a null count becomes an empty string through ToString on the nullable.
        /// </summary>
        private void OnMesgCapabilitiesMesg(object sender, MesgEventArgs e)
        {
            var mesgCapabilitiesMesg = (MesgCapabilitiesMesg)e.mesg;
            // Course files contribute lap, record and course point limits; any other message
            // number in a course file is ignored.
            if (mesgCapabilitiesMesg.GetFile() == Dynastream.Fit.File.Course)
            {
                var mesgNum = mesgCapabilitiesMesg.GetMesgNum();
                if (mesgNum != null)
                {
                    switch (mesgNum)
                    {
                        case ((ushort)MesgNum.Lap):
                            _courseLimits["MaxCourseLaps"] = mesgCapabilitiesMesg.GetMaxPerFileType().ToString();
                            break;
                        case ((ushort)MesgNum.Record):
                            _courseLimits["MaxCourseTrackPoints"] = mesgCapabilitiesMesg.GetMaxPerFileType().ToString();
                            break;
                        case ((ushort)MesgNum.CoursePoint):
                            _courseLimits["MaxCoursePoints"] = mesgCapabilitiesMesg.GetMaxPerFileType().ToString();
                            break;
                    }
                }
            }
            else if (mesgCapabilitiesMesg.GetFile() == Dynastream.Fit.File.Schedules)
            {
                var mesgNum = mesgCapabilitiesMesg.GetMesgNum();
                // For schedule files only the schedule message count is kept, as the workout
                // occurrence limit.
                if (mesgNum != null && mesgNum == (ushort)MesgNum.Schedule)
                {
                    _workoutLimits["MaxOccurrences"] = mesgCapabilitiesMesg.GetCount().ToString();
                }
            }
        }

        /// <summary>
        /// Adds a supported setting only when its message and field pair maps to a known setting
        /// type. A missing file type becomes 255, so the label reads "FIT_TYPE_255".
        /// </summary>
        private void OnFieldCapabilitiesMesg(object sender, MesgEventArgs e)
        {
            var fieldCapabilitiesMesg = (FieldCapabilitiesMesg)e.mesg;
            var fileType = $"FIT_TYPE_{(int?)fieldCapabilitiesMesg.GetFile() ?? 255}";
            var mesgType = fieldCapabilitiesMesg.GetMesgNum() ?? ushort.MaxValue;
            var fieldNum = (int)(fieldCapabilitiesMesg.GetFieldNum() ?? ushort.MaxValue);
            // A missing field number becomes ushort.MaxValue, which matches no case in
            // GetFitSettingType and yields Unknown.
            var setting = GetFitSettingType(mesgType, (ushort)fieldNum);
            var scope = (FitSettingScope)(fieldCapabilitiesMesg.GetScope() ?? 0);
            if (setting != FitSettingType.Unknown)
            {
                var fitSetting = new DeviceFitSetting(setting, scope, fileType);
                SupportedSettings.Add(fitSetting);
            }
        }

        /// <summary>
        /// Keeps the highest version seen per part number. A message is skipped without a part
        /// number, without a version, or with a negative version.
        /// </summary>
        private void OnSoftwareMesg(object sender, MesgEventArgs e)
        {
            var softwareMesg = (SoftwareMesg)e.mesg;
            var version = softwareMesg.GetVersion();
            var partNumber = softwareMesg.GetPartNumberAsString();
            if (partNumber != null && version != null && version.Value >= 0)
            {
                // Rounds the version to hundredths before splitting it. A float of 2.7 gives about
                // 270.5, which truncates to 270, so major is 2 and minor 70.
                var major = ((int)(version * 100 + 0.5)) / 100;
                var minor = ((int)(version * 100 + 0.5)) - (100 * major);
                var softwareVersion = new Version(major, minor);

                var updateFile = new DeviceXmlUtil.UpdateFile(partNumber, softwareVersion, null, null);
                // An entry is replaced only when no existing entry with the same part number has
                // an equal or higher version, so each part number appears at most once.
                if (!UpdateFiles.Any(x => x.PartNumber == updateFile.PartNumber && x.Version >= updateFile.Version))
                {
                    UpdateFiles.RemoveAll(x => x.PartNumber == updateFile.PartNumber);
                    UpdateFiles.Add(updateFile);
                    // SoftwarePartNumber is filled by the file ID handler, so this match works
                    // only if that message was processed first.
                    if (partNumber == SoftwarePartNumber)
                    {
                        _softwareVersion = softwareVersion;
                    }
                }
            }
        }

        /// <summary>
        /// Builds data types for one file type from its directory, transfer flags and any limits
        /// collected in the first read.
        /// </summary>
        private void OnFileCapabilitiesMesg(object sender, MesgEventArgs e)
        {
            var fileCapabilitiesMesg = (FileCapabilitiesMesg)e.mesg;
            var fileType = $"FIT_TYPE_{(int?)fileCapabilitiesMesg.GetType() ?? 255}";

            var directory = default(string);
            // When GetDirectoryAsString throws NullReferenceException, the raw directory bytes are
            // decoded with the system default encoding instead.
            try
            {
                directory = fileCapabilitiesMesg.GetDirectoryAsString();
            }
            catch (NullReferenceException)
            {
                if (fileCapabilitiesMesg.GetDirectory() != null)
                {
                    directory = System.Text.Encoding.Default.GetString(fileCapabilitiesMesg.GetDirectory());
                }
            }

            // An empty or whitespace directory falls back to the current directory "./".
            if (string.IsNullOrWhiteSpace(directory))
            {
                directory = "./";
            }

            // Stays empty for file types other than course and workout, so those data types carry
            // no limit extensions.
            var extensions = new Dictionary<string, Dictionary<string, string>>();
            if (fileCapabilitiesMesg.GetType() == Dynastream.Fit.File.Course)
            {
                _courseLimits["MaxCourses"] = fileCapabilitiesMesg.GetMaxCount().ToString();
                // Adds to the shared limits dictionary, which already holds the course message
                // limits from the first read.
                extensions["CourseLimits"] = _courseLimits;
            }
            else if (fileCapabilitiesMesg.GetType() == Dynastream.Fit.File.Workout)
            {
                _workoutLimits["MaxWorkouts"] = fileCapabilitiesMesg.GetMaxCount().ToString();
                // Both workout keys take the same maximum count.
                _workoutLimits["MaxUnscheduledWorkouts"] = fileCapabilitiesMesg.GetMaxCount().ToString();
                extensions["WorkoutLimits"] = _workoutLimits;
            }

            // Flag 0x02 adds a data type the unit outputs from its directory; flag 0x04 adds
            // another that goes into the unit through "NewFiles". With both set, the same file
            // type name appears twice in the list.
            if ((fileCapabilitiesMesg.GetFlags() & 0x02) == 0x02)
            {
                var fileLocation = new DeviceXmlUtil.DataType.FileLocation(directory)
                {
                    FileExtension = "FIT"
                };
                DeviceXmlUtil.DataType.File[] files = { new DeviceXmlUtil.DataType.File("FIT", fileLocation, DeviceXmlUtil.TransferDirection.OutputFromUnit) };
                _dataTypes.Add(new DeviceXmlUtil.DataType(fileType, files, extensions));
            }

            if ((fileCapabilitiesMesg.GetFlags() & 0x04) == 0x04)
            {
                var fileLocation = new DeviceXmlUtil.DataType.FileLocation("NewFiles")
                {
                    FileExtension = "FIT"
                };
                DeviceXmlUtil.DataType.File[] files = { new DeviceXmlUtil.DataType.File("FIT", fileLocation, DeviceXmlUtil.TransferDirection.InputToUnit) };
                _dataTypes.Add(new DeviceXmlUtil.DataType(fileType, files, extensions));
            }
        }

        /// <summary>
        /// Any one enabled HRM profile is enough to mark a heart rate monitor; a disabled one never
        /// clears it.
        /// </summary>
        private void OnHrmProfileMesg(object sender, MesgEventArgs e)
        {
            var hrmProfileMesg = (HrmProfileMesg)e.mesg;
            if (hrmProfileMesg.GetEnabled() == Bool.True)
            {
                HasHeartRateMonitor = true;
            }
        }

        /// <summary>
        /// The last file creator message wins; a missing field sets the version back to null.
        /// </summary>
        private void OnFileCreatorMesg(object sender, MesgEventArgs e)
        {
            var fileCreatorMesg = (FileCreatorMesg)e.mesg;
            _fileCreatorSoftwareVersion = fileCreatorMesg.GetSoftwareVersion();
        }

        /// <summary>
        /// Records a menu group by its message index, with ushort.MaxValue standing in for a
        /// missing index. A parent index of ushort.MaxValue is treated as having no parent, which
        /// makes the group top level later.
        /// </summary>
        private void OnMenuGroupMesg(object sender, MesgEventArgs e)
        {
            var mesg = (MenuGroupMesg)e.mesg;

            var messageIndex = mesg.GetMessageIndex() ?? ushort.MaxValue;
            var parentIndex = mesg.GetParentIndex();
            if (parentIndex == ushort.MaxValue)
            {
                parentIndex = null;
            }

            var group = new SettingsMenuGroup(messageIndex, parentIndex);

            _settingsMenuGroups.Add(group);
        }

        /// <summary>
        /// Records a menu item only when its message and field numbers map to a known setting;
        /// other items are dropped here without logging.
        /// </summary>
        private void OnMenuItemMesg(object sender, MesgEventArgs e)
        {
            var mesg = (MenuItemMesg)e.mesg;

            var messageNum = mesg.GetMessageNumber() ?? ushort.MaxValue;
            var fieldNum = (int)(mesg.GetFieldNumber() ?? ushort.MaxValue);
            var setting = GetFitSettingType(messageNum, (ushort)fieldNum);

            if (setting == FitSettingType.Unknown)
            {
                return;
            }

            var parentIndex = mesg.GetParentIndex();
            if (parentIndex == ushort.MaxValue)
            {
                parentIndex = null;
            }

            // A missing applicability field becomes the enum's zero value.
            var applicablity = (FitSettingApplicability)(mesg.GetApplicability() ?? 0);
            var fitSetting = new SettingsMenuItem(setting, parentIndex, applicablity);
            _settingsMenuItems.Add(fitSetting);
        }

        /// <summary>
        /// Maps a message and field number pair to a setting type. For example, message 180 with
        /// field 2 gives BikelightButtonMedium. Unknown pairs, including a known message with an
        /// unlisted field, return Unknown.
        /// </summary>
        private FitSettingType GetFitSettingType(ushort mesgNum, ushort fieldNum)
        {
            switch (mesgNum)
            {
                case BikelightAutoSettingsMesgNum:
                    switch (fieldNum)
                    {
                        case 0:
                            return FitSettingType.BikelightAutoDeceleration;
                        case 1:
                            return FitSettingType.BikelightAutoPowerConservation;
                    }

                    break;
                case BikelightButtonSettingsMesgNum:
                    switch (fieldNum)
                    {
                        case 0:
                            return FitSettingType.BikelightButtonOverdrive;
                        case 1:
                            return FitSettingType.BikelightButtonHigh;
                        case 2:
                            return FitSettingType.BikelightButtonMedium;
                        case 3:
                            return FitSettingType.BikelightButtonLow;
                        case 4:
                            return FitSettingType.BikelightButtonFlashing;
                    }

                    break;
                case BikelightControllerSettingsMesgNum:
                    switch (fieldNum)
                    {
                        case 0:
                            return FitSettingType.BikelightControllerAutoOnOff;
                        case 1:
                            return FitSettingType.BikelightControllerAutoLightIntensity;
                        case 2:
                            return FitSettingType.BikelightControllerAutoTurnSignalCancellation;
                        case 3:
                            return FitSettingType.BikelightControllerAutoBeamMode;
                    }

                    break;
            }

            return FitSettingType.Unknown;
        }

        /// <summary>
        /// Links groups to their parents, attaches items to their groups and returns a synthetic
        /// root whose index is ushort.MaxValue. Groups whose parent is absent or unknown become
        /// children of that root.
        /// </summary>
        private FitMenuGroup FormatSettingsMenu()
        {
            // if the FIT file does not have any setting menu items, return null
            if (!_settingsMenuGroups.Any() && !_settingsMenuItems.Any())
            {
                return null;
            }

            var topLevelGroupIndices = new List<int>();
            // ToDictionary throws ArgumentException if two groups share an index.
            var groupDictionary = _settingsMenuGroups.ToDictionary(x => x.Index, y => y);
            foreach (var settingsMenuGroup in _settingsMenuGroups)
            {
                // Group order in the file does not matter, because every group is in the
                // dictionary before any parent link is made.
                if (settingsMenuGroup.ParentIndex != null && groupDictionary.ContainsKey(settingsMenuGroup.ParentIndex.Value))
                {
                    groupDictionary[settingsMenuGroup.ParentIndex.Value].ChildGroups.Add(settingsMenuGroup);
                }
                else
                {
                    topLevelGroupIndices.Add(settingsMenuGroup.Index);
                }
            }

            var fieldDictionary = new Dictionary<int, IList<FitMenuField>>();
            foreach (var settingsMenuItem in _settingsMenuItems)
            {
                var field = new FitMenuField(settingsMenuItem.SettingType, settingsMenuItem.Applicability);
                // An item without a parent, or whose parent index matches no group, is logged and
                // left out of the menu.
                if (settingsMenuItem.ParentIndex == null || !groupDictionary.ContainsKey(settingsMenuItem.ParentIndex.Value))
                {
                    Log.Warning($"Settings item {settingsMenuItem.SettingType} doesn't have a valid parent index. Ignoring.");
                    continue;
                }

                if (!fieldDictionary.ContainsKey(settingsMenuItem.ParentIndex.Value))
                {
                    fieldDictionary.Add(settingsMenuItem.ParentIndex.Value, new List<FitMenuField>());
                }

                fieldDictionary[settingsMenuItem.ParentIndex.Value].Add(field);
            }

            var fitMenuGroups = new Dictionary<int, FitMenuGroup>();
            // Builds every group, not only the top-level ones. CreateFitMenuGroup returns
            // already-built groups, so each group is created once and a child shares the object
            // its parent holds.
            foreach (var rootGroup in groupDictionary.Values)
            {
                CreateFitMenuGroup(rootGroup, fieldDictionary, ref fitMenuGroups);
            }

            var menuGroups = new List<FitMenuGroup>();
            foreach (var topLevelGroupIndex in topLevelGroupIndices)
            {
                menuGroups.Add(fitMenuGroups[topLevelGroupIndex]);
            }

            // The root carries no fields of its own; the items all hang under real groups.
            return new FitMenuGroup(ushort.MaxValue, menuGroups, new List<FitMenuField>());
        }

        /// <summary>
        /// Builds a group after recursively building its children, and caches it by index in
        /// fitMenuGroups. A group without items gets an empty field list instead of null.
        /// </summary>
        private FitMenuGroup CreateFitMenuGroup(SettingsMenuGroup settingsMenuGroup, Dictionary<int, IList<FitMenuField>> fitMenuFields, ref Dictionary<int, FitMenuGroup> fitMenuGroups)
        {
            // avoid creating duplicate FitMenuGroups - if the group was already created, just return
            if (fitMenuGroups.ContainsKey(settingsMenuGroup.Index))
            {
                return fitMenuGroups[settingsMenuGroup.Index];
            }

            var fitChildGroups = new List<FitMenuGroup>();
            foreach (var childGroup in settingsMenuGroup.ChildGroups)
            {
                // to be safe, check if the child groups are already created using the dictionary
                fitChildGroups.Add(CreateFitMenuGroup(childGroup, fitMenuFields, ref fitMenuGroups));
            }

            // TryGetValue already sets childSettings to its default on a miss; the explicit null
            // makes the fallback below obvious.
            if (!fitMenuFields.TryGetValue(settingsMenuGroup.Index, out var childSettings))
            {
                childSettings = null;
            }

            var fitMenuGroup = new FitMenuGroup(settingsMenuGroup.Index, fitChildGroups, childSettings ?? new List<FitMenuField>());

            // The group is cached only after its children are built, so the ContainsKey check at
            // the top catches groups built earlier from another path.
            fitMenuGroups.Add(fitMenuGroup.Index, fitMenuGroup);

            return fitMenuGroup;
        }

        /// <summary>
        /// A missing battery status becomes 255 and is applied only if BatteryStatus defines that
        /// value. Otherwise the previous status stays, so the last defined value in the file wins.
        /// </summary>
        private void OnDeviceInfoMesgEvent(object sender, MesgEventArgs e)
        {
            int batteryStatus = ((DeviceInfoMesg)e.mesg).GetBatteryStatus() ?? 255;
            if (Enum.IsDefined(typeof(BatteryStatus), batteryStatus))
            {
                BatteryStatus = (BatteryStatus)batteryStatus;
            }
        }

        /// <summary>
        /// Writes an XML device document from the collected fields and deserializes it with
        /// DeviceXmlUtil.Serializer, so the returned object reflects only what this XML contains.
        /// </summary>
        private DeviceXmlUtil.XmlDevice CreateXmlDevice()
        {
            var xmlns = XNamespace.Get("http://www.dorleren.com/xmlschemas/DorlerenDevice/v2");
            var xsi = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");
            var schemaLocation = XNamespace.Get("http://www.dorleren.com/xmlschemas/DorlerenDevice/v2 http://www.dorleren.com/xmlschemas/DorlerenDevicev2.xsd");

            // [generate xml]
            var device = new XElement(xmlns + "Device", new XAttribute(XNamespace.Xmlns + "xsi", xsi), new XAttribute(xsi + "schemaLocation", schemaLocation));

            // SoftwarePartNumber can be null when the product was ushort.MaxValue, which gives an
            // empty PartNumber element.
            var model = new XElement(xmlns + "Model");
            model.Add(new XElement(xmlns + "PartNumber", SoftwarePartNumber));
            model.Add(new XElement(xmlns + "SoftwareVersion", SoftwareVersionString));
            model.Add(new XElement(xmlns + "Description", _model));
            device.Add(model);

            device.Add(new XElement(xmlns + "Id", _unitId));

            var massStorageMode = new XElement(xmlns + "MassStorageMode");
            // Data types are written in the order the handlers added them, including any
            // duplicates for the same file type.
            foreach (var dataType in _dataTypes)
            {
                var dtElement = new XElement(xmlns + "DataType");
                dtElement.Add(new XElement(xmlns + "Name", dataType.Name));
                foreach (var file in dataType.Files)
                {
                    var fileElement = new XElement(xmlns + "File");
                    fileElement.Add(new XElement(xmlns + "Specification", new XElement(xmlns + "Identifier", file.Specification.Identifier.ToUpper())));

                    var filespec = new XElement(xmlns + "Location");
                    // ANT-sourced parses use the data type name as the path; file-based parses use
                    // the directory from the file location.
                    if (_isAnt)
                    {
                        filespec.Add(new XElement(xmlns + "Path", dataType.Name));
                    }
                    else
                    {
                        filespec.Add(new XElement(xmlns + "Path", file.Location.Path));
                    }

                    if (!string.IsNullOrWhiteSpace(file.Location.BaseName))
                    {
                        filespec.Add(new XElement(xmlns + "BaseName", file.Location.BaseName));
                    }

                    if (!string.IsNullOrWhiteSpace(file.Location.FileExtension))
                    {
                        filespec.Add(new XElement(xmlns + "FileExtension", file.Location.FileExtension));
                    }

                    // A location with no path, base name or extension is left out rather than
                    // written empty.
                    if (filespec.HasElements)
                    {
                        fileElement.Add(filespec);
                    }

                    // A transfer direction outside these three cases writes no TransferDirection
                    // element.
                    switch (file.TransferDirection)
                    {
                        case DeviceXmlUtil.TransferDirection.InputToUnit:
                            fileElement.Add(new XElement(xmlns + "TransferDirection", "InputToUnit"));
                            break;
                        case DeviceXmlUtil.TransferDirection.InputOutput:
                            fileElement.Add(new XElement(xmlns + "TransferDirection", "InputOutput"));
                            break;
                        case DeviceXmlUtil.TransferDirection.OutputFromUnit:
                            fileElement.Add(new XElement(xmlns + "TransferDirection", "OutputFromUnit"));
                            break;
                    }

                    // A File element is added only when it has child elements.
                    if (fileElement.HasElements)
                    {
                        dtElement.Add(fileElement);
                    }
                }

                // Limit extensions are written only for data types that carry workout or course
                // limits; each becomes a group of elements in the limits namespace.
                if (dataType.Extensions.ContainsKey("WorkoutLimits") || dataType.Extensions.ContainsKey("CourseLimits"))
                {
                    var extensionNamespace = XNamespace.Get("http://www.dorleren.com/xmlschemas/FitnessDeviceLimits/v1");
                    var extensionsElement = new XElement(xmlns + "Extensions");
                    if (dataType.Extensions.TryGetValue("WorkoutLimits", out var workoutLimits))
                    {
                        extensionsElement.Add(GetExtensionItem(extensionNamespace, "WorkoutLimits", workoutLimits));
                    }

                    if (dataType.Extensions.TryGetValue("CourseLimits", out var courseLimits))
                    {
                        extensionsElement.Add(GetExtensionItem(extensionNamespace, "CourseLimits", courseLimits));
                    }

                    dtElement.Add(extensionsElement);
                }

                massStorageMode.Add(dtElement);
            }

            // Each update file lists its part number with the major and minor numbers as separate
            // elements.
            foreach (var updateFile in UpdateFiles)
            {
                var ufElement = new XElement(xmlns + "UpdateFile");
                ufElement.Add(new XElement(xmlns + "PartNumber", updateFile.PartNumber));

                var versionElement = new XElement(xmlns + "Version");
                versionElement.Add(new XElement(xmlns + "Major", updateFile.Version.Major));
                versionElement.Add(new XElement(xmlns + "Minor", updateFile.Version.Minor));
                ufElement.Add(versionElement);

                massStorageMode.Add(ufElement);
            }

            // MassStorageMode is added only if at least one data type or update file was
            // collected.
            if (massStorageMode.HasElements)
            {
                device.Add(massStorageMode);
            }

            // The heart rate extension is written only when an enabled HRM profile was seen.
            if (HasHeartRateMonitor)
            {
                var extensions = new XElement(xmlns + "Extensions");
                var extensionNamespace = XNamespace.Get("http://www.dorleren.com/xmlschemas/VivoExt/v1");
                var vivoExt = new XElement(extensionNamespace + "VivoExt");
                vivoExt.Add(new XElement(extensionNamespace + "HR", "T"));
                extensions.Add(vivoExt);
                device.Add(extensions);
            }

            var xDocument = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), device);

            // The document is turned into a string and read back as UTF-8 bytes, which is the
            // stream form the serializer takes.
            var xml = xDocument.ToString();
            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)))
            {
                return DeviceXmlUtil.Serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// Writes one child element per dictionary entry, using the key as the element name and the
        /// value as its text, all in the given namespace.
        /// </summary>
        private XElement GetExtensionItem(
            XNamespace extXmlns,
            string name,
            IEnumerable<KeyValuePair<string, string>> extensions)
        {
            var limitsElement = new XElement(extXmlns + name);
            foreach (var item in extensions)
            {
                limitsElement.Add(new XElement(extXmlns + item.Key, item.Value));
            }

            return limitsElement;
        }

        /// <summary>
        /// A menu group from the file, linked into its parent's ChildGroups by FormatSettingsMenu
        /// before the output tree is built.
        /// </summary>
        private class SettingsMenuGroup
        {
            public SettingsMenuGroup(int index, int? parentIndex)
            {
                Index = index;
                ParentIndex = parentIndex;
                ChildGroups = new List<SettingsMenuGroup>();
            }

            public int Index { get; }
            public int? ParentIndex { get; }
            public List<SettingsMenuGroup> ChildGroups { get; }
        }

        /// <summary>
        /// A menu item whose setting type is known, kept until FormatSettingsMenu attaches it to
        /// the group named by ParentIndex.
        /// </summary>
        private class SettingsMenuItem
        {
            public SettingsMenuItem(
                FitSettingType settingType,
                int? parentIndex,
                FitSettingApplicability applicability)
            {
                SettingType = settingType;
                ParentIndex = parentIndex;
                Applicability = applicability;
            }

            public FitSettingType SettingType { get; }
            public int? ParentIndex { get; }
            public FitSettingApplicability Applicability { get; }
        }
    }
}
