/*
 * Holds a fixed set of device facts taken from a DeviceFitParser: manufacturer and device type
 * ids, flags for explicit file deletion and incomplete setup, the supported settings and their
 * menu, battery status, and Wi-Fi and Wi-Fi verification support. The constructor copies each
 * value once, and every property is get-only.
 */
using System.Collections.Generic;

namespace DeviceManagement.Ant
{
   public class DeviceFitInfo
   {
      /// <summary>
      /// Internal, so only code in this assembly can build one, and only from an existing parser.
      /// </summary>
      internal DeviceFitInfo(DeviceFitParser fitParser)
      {
         MfgId = fitParser.ManufacturerID;
         DeviceType = fitParser.DeviceType;
         RequiresExplicitFileDelete = fitParser.RequiresExplicitFileDelete;
         IsSetupIncomplete = fitParser.IsSetupIncomplete;
         SupportedSettings = fitParser.SupportedSettings;
         SettingsMenu = fitParser.SettingsMenu;
         BatteryStatus = fitParser.BatteryStatus;
         IsWifiSupported = fitParser.IsWifiSupported;
         IsWifiVerificationSupported = fitParser.IsWifiVerificationSupported;
      }

      public ushort MfgId { get; }
      public ushort DeviceType { get; }
      public bool RequiresExplicitFileDelete { get; }
      public bool IsSetupIncomplete { get; }
      public List<DeviceFitSetting> SupportedSettings { get; }
      public FitMenuGroup SettingsMenu { get; }
      public BatteryStatus BatteryStatus { get; }
      public bool IsWifiSupported { get; }
      public bool IsWifiVerificationSupported { get; }
   }
}
