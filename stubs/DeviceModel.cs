// Stand-in for Valvara's device identity, which the real program reads off the device: here the settings
// VALVARA_DEVICE (a DeviceType name) and VALVARA_FOURZONE (1 means supported) tell it, read at each call.
using System;

namespace IXVEVO.Valvara.Core.Model.Device.Models
{
    public static class DeviceEnums
    {
        public enum DeviceType
        {
            Other,
            Phoenix
        }
    }

    public class DeviceModel
    {
        public static DeviceModel Instance { get; } = new DeviceModel();

        public DeviceEnums.DeviceType GetDevice()
        {
            return Environment.GetEnvironmentVariable("VALVARA_DEVICE") == nameof(DeviceEnums.DeviceType.Phoenix)
                ? DeviceEnums.DeviceType.Phoenix
                : DeviceEnums.DeviceType.Other;
        }
    }

    public static class FourZoneHelper
    {
        public static bool IsSupported => Environment.GetEnvironmentVariable("VALVARA_FOURZONE") == "1";
    }
}
