/*
 * Opens read streams on an object's default or thumbnail resource. OpenReadResource first queries
 * the resource's total size and hands it to ComStream as the length. The returned stream therefore
 * reports Length but still cannot seek.
 */
using DeviceManagement.Mtp.ComWrappers;
using DeviceManagement.Mtp.Util;
using PortableDeviceApiLib;

namespace DeviceManagement.Mtp.Extensions
{
  internal static class PortableDeviceResourcesExtensions
  {
    public static ComStream OpenRead(
      this PortableDeviceResources resources,
      MtpFile file)
    {
      return resources.OpenReadResource(file.Id, PortableDevicePKeys.WPD_RESOURCE_DEFAULT);
    }

    public static ComStream OpenReadThumbnail(
      this PortableDeviceResources resources,
      uint objectId)
    {
      return resources.OpenReadResource(objectId, PortableDevicePKeys.WPD_RESOURCE_THUMBNAIL);
    }

    private static ComStream OpenReadResource(
      this PortableDeviceResources resources,
      uint objectId,
      _tagpropertykey resource)
    {
      var stringId = MtpUtil.GetStringId(objectId);

      // The attributes object is needed only for the size and is disposed before returning. The
      // stream itself is left for the caller to dispose.
      using (var resourceAttributes = resources.GetResourceAttributes(stringId, resource)) {
        uint size = resourceAttributes.GetUnsignedIntegerValue(
          PortableDevicePKeys.WPD_RESOURCE_ATTRIBUTE_TOTAL_SIZE);

        return new ComStream(resources.GetStream(stringId, resource), length: size);
      }
    }
  }
}
