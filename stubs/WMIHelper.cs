// Stand-in for the BIOS, a device, as the Hp.Bridge SDK's WMI helper reaches it: each command is printed on
// standard output, its data in hex up to the last non-zero byte, and answered with ReturnCode 0.
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Hp.Bridge.Client.SDKs.WMISDK
{
    public static class WMIHelper
    {
        public static Task<JObject> ExecuteBiosWmiCommandAsync(int cmd, int cmdType, int bufSize, byte[] inData,
            int outDataLength)
        {
            int vLength = Array.FindLastIndex(inData, b => b != 0) + 1;
            Console.WriteLine($"BIOS WMI command 0x{cmd:X} type 0x{cmdType:X2} size {bufSize}: " +
                BitConverter.ToString(inData, 0, vLength).Replace('-', ' '));
            return Task.FromResult(new JObject { ["ReturnCode"] = 0 });
        }
    }
}
