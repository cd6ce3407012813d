/*
 * Checks DeviceXmlUtil.Serializer against one device document. It covers identity fields, data
 * types keyed by name, transfer direction flags, update file versions built from Major and Minor,
 * and GetDataTypePath lookups by name and direction. A second test checks that a document outside
 * the device namespace is refused.
 */
using System;
using System.IO;
using System.Text;
using DeviceXmlUtil;

namespace SoftwareUpdater.Tests;

public class DeviceXmlTests
{
    /// <summary>
    /// EphemerisSony appears twice, the second time empty. The second update file has no Path or
    /// FileName.
    /// </summary>
    private const string Xml = """
        <Device xmlns="http://www.dorleren.com/xmlschemas/DorlerenDevice/v2">
          <Model><PartNumber>006-B0000-00</PartNumber><SoftwareVersion>510</SoftwareVersion><Description>Virtual Unit</Description></Model>
          <Id>3999999999</Id>
          <MassStorageMode>
            <DataType><Name>EphemerisSony</Name>
              <File><Specification><Identifier>SPEC-1</Identifier></Specification>
                <Location><Path>Dorleren/RemoteSW</Path><BaseName>CPE</BaseName><FileExtension>bin</FileExtension></Location>
                <TransferDirection>InputToUnit</TransferDirection></File></DataType>
            <DataType><Name>ExpressRequest</Name>
              <File><Location><Path>Dorleren/Express</Path><BaseName>req</BaseName><FileExtension>bin</FileExtension></Location>
                <TransferDirection>OutputFromUnit</TransferDirection></File>
              <File><Location><Path>Dorleren/Express</Path><BaseName>resp</BaseName><FileExtension>bin</FileExtension></Location>
                <TransferDirection>InputToUnit</TransferDirection></File></DataType>
            <DataType><Name>EphemerisSony</Name></DataType>
            <UpdateFile><PartNumber>006-B0000-00</PartNumber><Version><Major>1</Major><Minor>0</Minor></Version>
              <Path>Dorleren</Path><FileName>FW.bin</FileName></UpdateFile>
            <UpdateFile><PartNumber>006-B0001-00</PartNumber><Version><Major>2</Major><Minor>30</Minor></Version></UpdateFile>
          </MassStorageMode>
        </Device>
        """;

    [Fact]
    public void Deserialize_ReadsIdentityDataTypesAndUpdateFiles()
    {
        var device = Serializer.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(Xml)));

        Assert.Equal(3999999999u, device.Id);
        Assert.Equal("Virtual Unit", device.Model.Description);
        Assert.Equal("510", device.Model.SoftwareVersion);
        // A repeated data type name keeps the first entry.
        Assert.Equal(2, device.MassStorageMode.DataTypes.Count);
        var ephemerisFile = Assert.Single(device.MassStorageMode.DataTypes["EphemerisSony"].Files);
        // InputToUnit maps to the ToDevice flag and not to the Device flag.
        Assert.True(ephemerisFile.TransferDirection.HasFlag(TransferDirection.ToDevice));
        Assert.False(ephemerisFile.TransferDirection.HasFlag(TransferDirection.Device));
        // Major 1 and Minor 0 become Version(1, 0), and update files keep their document order.
        Assert.Equal(new Version(1, 0), device.MassStorageMode.UpdateFiles[0].Version);
        Assert.Equal(new Version(2, 30), device.MassStorageMode.UpdateFiles[1].Version);
        // The path is built as Path/BaseName.FileExtension: Dorleren/RemoteSW, CPE and bin give
        // Dorleren/RemoteSW/CPE.bin.
        Assert.Equal("Dorleren/RemoteSW/CPE.bin", device.GetDataTypePath("EphemerisSony", TransferDirection.ToDevice));
        // Read picks the OutputFromUnit file, req, and not resp.
        Assert.Equal("Dorleren/Express/req.bin", device.GetDataTypePath("ExpressRequest", TransferDirection.Read));
        // Both a direction the data type lacks and an unknown name give null rather than an
        // exception.
        Assert.Null(device.GetDataTypePath("EphemerisSony", TransferDirection.Read));
        Assert.Null(device.GetDataTypePath("Unknown", TransferDirection.Read));
        // This document names no SD card location, so the lookup returns null.
        Assert.Null(device.GetSdCardLocation());
    }

    [Fact]
    public void Deserialize_RefusesDocumentOutsideDeviceNamespace()
    {
        // This document carries no namespace.
        Assert.Throws<InvalidOperationException>(() => Serializer.Deserialize("<Device><Id>1</Id></Device>"));
    }
}
