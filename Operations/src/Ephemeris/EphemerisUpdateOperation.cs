/*
 * Works out whether a connected device accepts satellite ephemeris data and, if it does, fetches
 * fresh ephemeris bytes and writes them onto the device. The supported data type is read from the
 * device's XML description. A Sony-style entry is checked first and a T1 entry second, and each
 * one selects a different fetch call on the ephemeris service. The file to write is the one
 * data-type file marked for transfer to the device. The device manager for the device does the
 * actual write.
 */
using DeviceManagement;

using DeviceXmlUtil;

using Microsoft.Extensions.Logging;

using Networking.GcsApi;

using Operations.ErrorHandling;

using Services.Analytics;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Operations.Ephemeris;

public class EphemerisUpdateOperation : Operation<bool>
{
    private readonly IDeviceService _deviceService;
    private readonly IDevice _device;
    private readonly IEphemeris _ephemeris;

    public EphemerisUpdateOperation(IDeviceService deviceService, IDevice device, IEphemeris ephemeris,
        ILogger<EphemerisUpdateOperation> logger, IAnalyticsProvider analytics) : base(logger, analytics)
    {
        _deviceService = deviceService;
        _device = device;
        _ephemeris = ephemeris;
    }


    /// <summary>
    /// Returns false when the device has no XML description, so callers can test support without
    /// handling an exception.
    /// </summary>
    public async Task<bool> IsEphemerisSupportedAsync()
    {
        var xmlDevice = await _deviceService.GetXmlDeviceAsync(_device);

        if (xmlDevice is null)
        {
            return false;
        }

        return xmlDevice.MassStorageMode.DataTypes.ContainsKey("EphemerisSony") ||
               xmlDevice.MassStorageMode.DataTypes.ContainsKey("EphemerisT1");
    }

    /// <summary>
    /// Returns false when the service gives back no bytes, and true once the file has been written.
    /// </summary>
    protected override async Task<bool> ExecuteAsync()
    {
        IDeviceManager? deviceManager = _deviceService.GetManager(_device);

        if (deviceManager is null)
        {
            throw new OperationException();
        }

        var xmlDevice = await _deviceService.GetXmlDeviceAsync(_device);

        if (xmlDevice is null)
        {
            throw new OperationException("Device is not connected.");
        }

        byte[] ephemeris;

        // When a device lists both data types, the Sony entry wins and the T1 branch is never
        // tried. The identifier comes from the first listed file's specification, or is empty if
        // that data type has no files.
        if (xmlDevice.MassStorageMode!.DataTypes.TryGetValue("EphemerisSony", out DataType? ephemerisDataType))
        {
            ephemeris = await _ephemeris.GetSonyEphemerisAsync(xmlDevice.Model.SoftwareVersion,
                ephemerisDataType.Files.FirstOrDefault()?.Specification.Identifier ?? string.Empty);
        }
        else if (xmlDevice.MassStorageMode.DataTypes.TryGetValue("EphemerisT1", out ephemerisDataType))
        {
            ephemeris = await _ephemeris.GetMtkEphemerisAsync(xmlDevice.Model.PartNumber);
        }
        else
        {
            throw new InvalidOperationException("Ephemeris Not Supported");
        }

        // An empty payload ends the operation before the device file is looked up, so nothing on
        // the device is overwritten.
        if (ephemeris.Length == 0)
        {
            return false;
        }

        // Single throws if there is no file with the ToDevice flag, or if there is more than one.
        DataType.File dataTypeFile =
            ephemerisDataType!.Files.Single(i => i.TransferDirection.HasFlag(TransferDirection.ToDevice));

        // For example, a base name of "gps" with extension "bin" gives "gps.bin", which is then
        // placed under the location's path.
        string filename = Path.ChangeExtension(dataTypeFile.Location.BaseName, dataTypeFile.Location.FileExtension);
        string destination = Path.Combine(dataTypeFile.Location.Path, filename);

        await deviceManager.WriteBytes(destination, ephemeris);

        return true;
    }

    /// <summary>
    /// Lets callers create an operation by supplying only the target device.
    /// </summary>
    public delegate EphemerisUpdateOperation Factory(IDevice device);
}
