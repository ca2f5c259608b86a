// Stand-in for the Hp.Bridge SDK's registry types (the SDK is not served by any registry): the members that MarlinMacroData.cs names.
namespace Hp.Bridge.Client.SDKs.WindowsRegistrySDK.Enums
{
    public enum RegistryValueDataTypes
    {
        None,
        UnKnown,
        String,
        ExpandString,
        Binary,
        DWord,
        MultiString,
        QWord
    }
}

namespace Hp.Bridge.Client.SDKs.WindowsRegistrySDK.JsonObjects
{
    using Hp.Bridge.Client.SDKs.WindowsRegistrySDK.Enums;

    public class RegistryValueResult
    {
        public RegistryValueDataTypes DataType { get; set; }

        public object DataValue { get; set; }
    }
}
