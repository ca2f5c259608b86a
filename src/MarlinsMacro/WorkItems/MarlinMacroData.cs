/*
 * Collects the keyboard macros assigned to the P1–P6 keys and their Ctrl, Alt, Shift and Fn
 * combinations from the current user's registry, packs them into one fixed-size byte buffer and
 * sends it to the BIOS through two WMI commands. Initialize makes sure the macro and
 * key-assignment keys exist, seeding empty assignments for a new user, then calls SetMacroData.
 * SetMacroData reads each key's assigned macro id, opens that macro's subkey, picks its Data or
 * CustomData binary by its delay option and appends it to the buffer. All registry access goes
 * through ProcRegistryValues, with two helpers converting value kinds between the SDK enum and
 * RegistryValueKind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Win32;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Hp.Bridge.Client.SDKs.WMISDK;
using Hp.Bridge.Client.SDKs.WindowsRegistrySDK.JsonObjects;
using EnumWin32RegistryValueDataTypes = Hp.Bridge.Client.SDKs.WindowsRegistrySDK.Enums.RegistryValueDataTypes;
using IXVEVO.Valvara.Core.Common.Extensions;
using IXVEVO.Valvara.Core.Common;

namespace IXVEVO.Valvara.Background.MarlinsMacro.WorkItems
{
    /// <summary>
    /// Result of ProcRegistryValues: procResult is the success flag, and procRegData holds one of
    /// several things depending on the path taken: the value written, 1 or 0 for an existing or
    /// newly created key, a RegistryValueResult for one value, or a dictionary of all values in a
    /// subkey.
    /// </summary>
    public struct ProcRegResult
    {
        public Boolean procResult;
        public object procRegData;
    }

    /// <summary>
    /// Stored as a DWord in each macro's DelayOption value; SetMacroData only tells CustomDelay (3)
    /// apart, reading CustomData for it and Data for every other option.
    /// </summary>
    public enum DelayOptions
    {
        RecordedDelay = 0,
        FixedDelay,
        NoDelay,
        CustomDelay
    }

    /// <summary>
    /// Declaration order is the order SetMacroData writes entries into the BIOS buffer, and the
    /// check "less than CTRL_P1" relies on P1–P6 coming right after FN, so inserting or reordering
    /// members changes the buffer layout and the registry names used.
    /// </summary>
    public enum EnumMacroKeyMarlins : int
    {
        FN = 0,
        P1,
        P2,
        P3,
        P4,
        P5,
        P6,
        CTRL_P1,
        CTRL_P2,
        ///>> F3K-43
        CTRL_P3,
        CTRL_P4,
        CTRL_P5,
        CTRL_P6,
        ALT_P1,
        ALT_P2,
        ALT_P3,
        ///F3K-43 <<

        ALT_P4,
        ALT_P5,
        ALT_P6,
        SHIFT_P1,
        SHIFT_P2,
        SHIFT_P3,
        SHIFT_P4,
        SHIFT_P5,
        SHIFT_P6,
        FN_P1,
        FN_P2,
        FN_P3,
        FN_P4,
        FN_P5,
        FN_P6
    }

    public class MarlinsMacroItem
    {

        public const string MarlinsMacroLogHeader = "MarlinsMacro";

        /// KeyAssignments in "KeyboardMacro"(Current Profile)
        const string RegMarlinMacroProfile =
            @"Software\IXVEVO\VALVARA Ally\KeyboardMacro\Profiles\Current Profile\Key Assignments";

        /// <summary>
        /// Registry value names for the 24 modifier combinations; P1–P6 instead use their enum
        /// names directly, so every member from CTRL_P1 on must have an entry here or SetMacroData
        /// throws on the lookup.
        /// </summary>
        private readonly Dictionary<EnumMacroKeyMarlins, String> _fnMarlinMacroKeys =
            new Dictionary<EnumMacroKeyMarlins, String>
            {
                {EnumMacroKeyMarlins.ALT_P1, "Alt+P1"},
                {EnumMacroKeyMarlins.ALT_P2, "Alt+P2"},
                {EnumMacroKeyMarlins.ALT_P3, "Alt+P3"},
                {EnumMacroKeyMarlins.ALT_P4, "Alt+P4"},
                {EnumMacroKeyMarlins.ALT_P5, "Alt+P5"},
                {EnumMacroKeyMarlins.ALT_P6, "Alt+P6"},

                {EnumMacroKeyMarlins.CTRL_P1, "Ctrl+P1"},
                {EnumMacroKeyMarlins.CTRL_P2, "Ctrl+P2"},
                {EnumMacroKeyMarlins.CTRL_P3, "Ctrl+P3"},
                {EnumMacroKeyMarlins.CTRL_P4, "Ctrl+P4"},
                {EnumMacroKeyMarlins.CTRL_P5, "Ctrl+P5"},
                {EnumMacroKeyMarlins.CTRL_P6, "Ctrl+P6"},

                {EnumMacroKeyMarlins.SHIFT_P1, "Shift+P1"},
                {EnumMacroKeyMarlins.SHIFT_P2, "Shift+P2"},
                {EnumMacroKeyMarlins.SHIFT_P3, "Shift+P3"},
                {EnumMacroKeyMarlins.SHIFT_P4, "Shift+P4"},
                {EnumMacroKeyMarlins.SHIFT_P5, "Shift+P5"},
                {EnumMacroKeyMarlins.SHIFT_P6, "Shift+P6"},

                {EnumMacroKeyMarlins.FN_P1, "Fn+P1"},
                {EnumMacroKeyMarlins.FN_P2, "Fn+P2"},
                {EnumMacroKeyMarlins.FN_P3, "Fn+P3"},
                {EnumMacroKeyMarlins.FN_P4, "Fn+P4"},
                {EnumMacroKeyMarlins.FN_P5, "Fn+P5"},
                {EnumMacroKeyMarlins.FN_P6, "Fn+P6"}
            };

        // BIOS wmi command "macrokey"
        const int MacrokeyCmdMarlins = 0x20008;
        /// <summary>
        /// Command type for sending the packed 4096-byte macro buffer.
        /// </summary>
        const int MacroProfileCmdTypeSetMarlins = 0x0F;
        /// <summary>
        /// Command type for the 4-byte mode buffer sent after the profile.
        /// </summary>
        const int MacroKeyModeCmdTypeSetMarlins = 0x17;

        /// <summary>
        /// Size of the buffer sent to the BIOS; SetMacroData stops adding macros once the next one
        /// would reach this size.
        /// </summary>
        const int BIOSDataLength = 4096;

        // Marlin's data for BIOS
        const byte MarlinsEmptyByte = 0x01;

        // Macros in "KeyboardMacro"
        private const String RegMarlinMacros = @"SOFTWARE\IXVEVO\VALVARA Ally\KeyboardMacro\Macros";
        /// <summary>
        /// Value names inside a macro's subkey: DelayOption chooses whether the Data or the
        /// CustomData binary is sent.
        /// </summary>
        private const String RegKeyData = "Data";
        public const String RegKeyCustomData = "CustomData";
        public const String RegKeyDelayOption = "DelayOption";

        /// <summary>
        /// Seeds an empty string for each of the 30 assignment values, so a new profile shows every
        /// key as unassigned; SetMacroData treats an empty string the same way as a missing value.
        /// </summary>
        private void SetMarlinsMacroKeyRegKeys()
        {
            // Update Reg
            for (int i = ((int) EnumMacroKeyMarlins.P1); i < (int) EnumMacroKeyMarlins.CTRL_P1; i++)
            {
                // The loop runs over values 1 to 6 (P1–P6), because CTRL_P1 is 7; passing
                // string.Empty as a non-null setValue takes the write path.
                ProcRegistryValues(RegMarlinMacroProfile,
                    ((EnumMacroKeyMarlins) i).ToString(), false,
                    string.Empty, EnumWin32RegistryValueDataTypes.String);
            }

            foreach (string vItemKeyName in _fnMarlinMacroKeys.Values)
            {
                ProcRegistryValues(RegMarlinMacroProfile, vItemKeyName, false, string.Empty,
                    EnumWin32RegistryValueDataTypes.String);
            }
        }

        /// <summary>
        /// Returns DWord data as int, Binary as the raw object and String as string; other kinds,
        /// such as MultiString or QWord, return null.
        /// </summary>
        private object GetRegistryValuesToObject(RegistryValueResult inVal)
        {
            object vObject = null;
            switch (inVal.DataType)
            {
                case EnumWin32RegistryValueDataTypes.DWord:
                    vObject = Convert.ChangeType(inVal.DataValue, typeof(int));
                    break;

                case EnumWin32RegistryValueDataTypes.Binary:
                    vObject = inVal.DataValue;
                    break;

                case EnumWin32RegistryValueDataTypes.String:
                    vObject = Convert.ChangeType(inVal.DataValue, typeof(string));
                    break;
            }

            return vObject;
        }

        // 读写注册表的统一接口
        private ProcRegResult ProcRegistryValues(string regPath, string regKey,
            bool isProcMultiValues = false, object setValue = null,
            EnumWin32RegistryValueDataTypes valueKind = EnumWin32RegistryValueDataTypes.DWord)
        {
            // procRegData starts out as setValue, so a non-null setValue selects the write path
            // below and a null selects a read.
            ProcRegResult vResult = new ProcRegResult()
            {
                procResult = false,
                procRegData = setValue
            };

            // Becomes 0 when the key had to be created, which the empty-name path returns as
            // procRegData.
            int vRetVal = 1;
            var vRegKey = Registry.CurrentUser.OpenSubKey(regPath, true);
            if (vRegKey == null)
            {
                // Try To Create
                vRegKey = Registry.CurrentUser.CreateSubKey(regPath, true);
                vRetVal = 0;
            }

            // With no value name, the call only makes sure the key exists; Initialize uses this to
            // create the macro and profile keys.
            if (!isProcMultiValues && string.IsNullOrEmpty(regKey))
            {
                vResult.procResult = true;
                vResult.procRegData = vRetVal;
                return vResult;
            }

            if (vResult.procRegData != null)
            {
                // The SDK kind is converted to the native kind, so a string written as String
                // becomes REG_SZ.
                vRegKey.SetValue(regKey, vResult.procRegData, GetNativeValueKind(valueKind));
                vResult.procResult = true;
            }
            else
            {
                // A single read leaves procResult false when the value is missing, which
                // SetMacroData turns into an empty placeholder byte.
                if (!isProcMultiValues)
                {
                    var vData = vRegKey.GetValue(regKey);
                    if (vData != null)
                    {
                        var vValueKind = vRegKey.GetValueKind(regKey);
                        vResult.procResult = true;
                        vResult.procRegData = new RegistryValueResult()
                        {
                            DataType = GetFusionValueKind(vValueKind),
                            DataValue = vData
                        };
                    }
                }
                else
                {
                    // In multi-value mode regKey names a subkey under regPath, for example the
                    // macro id under the Macros key, and each of its named values is returned
                    // keyed by name.
                    vRegKey = Registry.CurrentUser.OpenSubKey(regPath + @"\" + regKey, true);
                    if (vRegKey == null)
                    {
                        return vResult;
                    }

                    Dictionary<string, RegistryValueResult> vValues =
                        new Dictionary<string, RegistryValueResult>();
                    var valueNames = vRegKey.GetValueNames();
                    foreach (string vItemName in valueNames)
                    {
                        var vData = vRegKey.GetValue(vItemName);
                        if (vData != null)
                        {
                            var vValueKind = vRegKey.GetValueKind(vItemName);
                            vValues.Add(vItemName,
                                new RegistryValueResult()
                                {
                                    DataType = GetFusionValueKind(vValueKind),
                                    DataValue = vData
                                });
                        }
                    }

                    vResult.procResult = true;
                    vResult.procRegData = vValues;
                }

                vRegKey.Dispose();
            }

            return vResult;
        }

        /// <summary>
        /// Kinds without a case here, such as None or Unknown, fall back to String.
        /// </summary>
        private EnumWin32RegistryValueDataTypes GetFusionValueKind(
            Microsoft.Win32.RegistryValueKind vKind)
        {
            /// 注册表键类型： 
            /// Binary 		包含任意格式原始的二进制数据。大部分 Windows 资源管理程序二进制参数都是存储本数据类型格式。
            /// DWord 		32 位整型数值(从 0 到 4,294,967,295)。
            /// ExpandString 	UNICODE 字符串（“用户变量”将替换为当前系统的相应环境变量值）
            /// MultiString 		REG_MULTI_SZ 是由“行终止符”分开的字符串数据块。		
            /// QWord 		64 位的整型数。
            /// String 			UNICODE 编码线性字符串。

            EnumWin32RegistryValueDataTypes vValueKind = EnumWin32RegistryValueDataTypes.String;

            switch (vKind)
            {
                case Microsoft.Win32.RegistryValueKind.String:
                    vValueKind = EnumWin32RegistryValueDataTypes.String;
                    break;
                case Microsoft.Win32.RegistryValueKind.ExpandString:
                    vValueKind = EnumWin32RegistryValueDataTypes.ExpandString;
                    break;
                case Microsoft.Win32.RegistryValueKind.Binary:
                    vValueKind = EnumWin32RegistryValueDataTypes.Binary;
                    break;
                case Microsoft.Win32.RegistryValueKind.DWord:
                    vValueKind = EnumWin32RegistryValueDataTypes.DWord;
                    break;
                case Microsoft.Win32.RegistryValueKind.MultiString:
                    vValueKind = EnumWin32RegistryValueDataTypes.MultiString;
                    break;
                case Microsoft.Win32.RegistryValueKind.QWord:
                    vValueKind = EnumWin32RegistryValueDataTypes.QWord;
                    break;
            }

            return vValueKind;
        }

        private Microsoft.Win32.RegistryValueKind GetNativeValueKind(
            EnumWin32RegistryValueDataTypes valueKind)
        {
            /// 注册表键类型： 
            /// Binary 		包含任意格式原始的二进制数据。大部分 Windows 资源管理程序二进制参数都是存储本数据类型格式。
            /// DWord 		32 位整型数值(从 0 到 4,294,967,295)。
            /// ExpandString 	UNICODE 字符串（“用户变量”将替换为当前系统的相应环境变量值）
            /// MultiString 		REG_MULTI_SZ 是由“行终止符”分开的字符串数据块。		
            /// QWord 		64 位的整型数。
            /// String 			UNICODE 编码线性字符串。
            /// None 无类型
            /// UnKnown 未知类别

            Microsoft.Win32.RegistryValueKind vValueKind =
                Microsoft.Win32.RegistryValueKind.String;

            switch (valueKind)
            {
                case EnumWin32RegistryValueDataTypes.String:
                    vValueKind = Microsoft.Win32.RegistryValueKind.String;
                    break;
                case EnumWin32RegistryValueDataTypes.ExpandString:
                    vValueKind = Microsoft.Win32.RegistryValueKind.ExpandString;
                    break;
                case EnumWin32RegistryValueDataTypes.Binary:
                    vValueKind = Microsoft.Win32.RegistryValueKind.Binary;
                    break;
                case EnumWin32RegistryValueDataTypes.DWord:
                    vValueKind = Microsoft.Win32.RegistryValueKind.DWord;
                    break;
                // None is written as a DWord, and kinds without a case fall back to String.
                case EnumWin32RegistryValueDataTypes.None:
                    vValueKind = Microsoft.Win32.RegistryValueKind.DWord;
                    break;
                case EnumWin32RegistryValueDataTypes.UnKnown:
                    vValueKind = Microsoft.Win32.RegistryValueKind.Unknown;
                    break;
                case EnumWin32RegistryValueDataTypes.MultiString:
                    vValueKind = Microsoft.Win32.RegistryValueKind.MultiString;
                    break;
                case EnumWin32RegistryValueDataTypes.QWord:
                    vValueKind = Microsoft.Win32.RegistryValueKind.QWord;
                    break;
            }

            return vValueKind;
        }

        /// <summary>
        /// Runs the WMI call on a thread-pool task and blocks on Result, so despite the name it
        /// returns only after the call completes. Exceptions are logged and reported as an event,
        /// and null is returned; SetMacroData ignores the result either way.
        /// </summary>
        private JObject ExcuteBIOSWmiCommandAsync(
            int cmd,
            int cmdType,
            int bufSize,
            byte[] inData,
            int outDataLength)
        {
            return Task.Run(async () =>
            {
                try
                {
                    return await WMIHelper.ExecuteBiosWmiCommandAsync(cmd, cmdType, bufSize, inData,
                        outDataLength);
                }
                catch (Exception vEx)
                {
                    this.LogError($"MarlinsMacro ExcuteBIOSWmiCommandAsync {vEx.Message}");
                    VSAppCenterLogger.Instance.SendEvent("RpcCallEvent", $"MarlinsMacro ExcuteBIOSWmiCommandAsync {vEx.Message}");
                    return null;
                }
            }).Result;
        }

        /// <summary>
        /// Returns false only if a required key cannot be opened after being created; otherwise it
        /// pushes the current macros to the BIOS and returns true.
        /// </summary>
        public Boolean Initialize()
        {
            // Check First. 不存在就添加
            var vRegKey = Registry.CurrentUser.OpenSubKey(RegMarlinMacros);
            if (vRegKey == null)
            {
                if (!ProcRegistryValues(RegMarlinMacros, String.Empty).procResult)
                {
                    return false;
                }

                vRegKey = Registry.CurrentUser.OpenSubKey(RegMarlinMacros);
                if (vRegKey == null)
                {
                    return false;
                }
            }

            vRegKey = Registry.CurrentUser.OpenSubKey(RegMarlinMacroProfile);
            if (vRegKey == null)
            {
                // Assignments are seeded only when the profile key was missing, so existing user
                // assignments are never overwritten.
                if (!ProcRegistryValues(RegMarlinMacroProfile, String.Empty).procResult)
                {
                    return false;
                }

                vRegKey = Registry.CurrentUser.OpenSubKey(RegMarlinMacroProfile);
                if (vRegKey == null)
                {
                    return false;
                }

                // New User.Set "EmptyKeyCode"
                SetMarlinsMacroKeyRegKeys();
            }

            vRegKey.Close();
            vRegKey.Dispose();
            this.LogInfo($"MarlinsMacro Initialize done");
            SetMacroData();

            return true;
        }

        /// <summary>
        /// Each of the 30 keys after FN becomes one entry in the buffer, in enum order: either its
        /// macro bytes or a single 0x01 when anything along the lookup is missing or empty. For
        /// example, a 10-byte macro on P1 and nothing on P2 fill indexes 0–9 with the macro and
        /// index 10 with 0x01, so P3 starts at index 11. A 0x01 is also written after the last
        /// entry, and the remaining bytes stay zero.
        /// </summary>
        public void SetMacroData()
        {
            ProcRegResult vResult = new ProcRegResult();
            // MaroData Loop and Get Macro
            byte[] vMarLinData;
            var vMarLinsBuffer = new byte[BIOSDataLength];
            int vEntryLength = 0;
            int vBufferIndex = 0;
            String vMarlinGuid = string.Empty;

            foreach (EnumMacroKeyMarlins vItem in Enum.GetValues(typeof(EnumMacroKeyMarlins)))
            {
                if (vItem == EnumMacroKeyMarlins.FN)
                {
                    continue;
                }

                // filling 1 when no data
                if (vItem < EnumMacroKeyMarlins.CTRL_P1)
                {
                    // P1–P6 are read by their enum names, such as "P1"; modifier keys are read by
                    // their mapped names, such as "Ctrl+P1".
                    vResult = ProcRegistryValues(RegMarlinMacroProfile, vItem.ToString(), false,
                        null, EnumWin32RegistryValueDataTypes.String);
                }
                else
                {
                    vResult = ProcRegistryValues(RegMarlinMacroProfile, _fnMarlinMacroKeys[vItem],
                        false, null, EnumWin32RegistryValueDataTypes.String);
                }

                if (!vResult.procResult)
                {
                    vMarLinsBuffer[vBufferIndex] = MarlinsEmptyByte;
                    vBufferIndex++;
                    continue;
                }

                // The assignment value holds the id of a subkey under the Macros key.
                vMarlinGuid = GetRegistryValuesToObject(
                    (RegistryValueResult) vResult.procRegData).ToString();
                if (string.IsNullOrEmpty(vMarlinGuid))
                {
                    vMarLinsBuffer[vBufferIndex] = MarlinsEmptyByte;
                    vBufferIndex++;
                    continue;
                }

                vResult = ProcRegistryValues(RegMarlinMacros, vMarlinGuid, true,
                    null, EnumWin32RegistryValueDataTypes.String);
                if (!vResult.procResult)
                {
                    vMarLinsBuffer[vBufferIndex] = MarlinsEmptyByte;
                    vBufferIndex++;
                    continue;
                }

                var vMarlinValues = (Dictionary<string, RegistryValueResult>) vResult.procRegData;

                var vRegValue = GetRegistryValuesToObject(vMarlinValues[RegKeyDelayOption]);
                if (vRegValue == null)
                {
                    vMarLinsBuffer[vBufferIndex] = MarlinsEmptyByte;
                    vBufferIndex++;
                    continue;
                }

                // DelayOption is a DWord read back as a boxed int, which unboxes directly to the
                // enum.
                if ((DelayOptions) vRegValue == DelayOptions.CustomDelay)
                {
                    vRegValue = GetRegistryValuesToObject(vMarlinValues[RegKeyCustomData]);
                }
                else
                {
                    vRegValue = GetRegistryValuesToObject(vMarlinValues[RegKeyData]);
                }

                if (vRegValue == null)
                {
                    vMarLinsBuffer[vBufferIndex] = MarlinsEmptyByte;
                    vBufferIndex++;
                    continue;
                }

                // 将byte[]解析为byte[]
                vMarLinData = (byte[]) vRegValue;

                vEntryLength = vMarLinData.Count();

                // Once a macro would reach the buffer end, the loop stops, and that key and all
                // later ones are left out of the buffer, with no placeholder bytes.
                if (vBufferIndex + vEntryLength >= BIOSDataLength)
                {
                    break;
                }

                for (int vIndex = 0; vIndex < vEntryLength; vIndex++)
                {
                    vMarLinsBuffer[vBufferIndex + vIndex] = vMarLinData[vIndex];
                }

                vBufferIndex += vEntryLength;
            }

            this.LogInfo($"MarlinsMacro SetMacroData Profile");
            // Terminator after the last entry, written at the index that follows it.
            vMarLinsBuffer[vBufferIndex] = MarlinsEmptyByte;
            ExcuteBIOSWmiCommandAsync(MacrokeyCmdMarlins, MacroProfileCmdTypeSetMarlins,
                BIOSDataLength, vMarLinsBuffer, 0);

            this.LogInfo($"MarlinsMacro SetMacroData Mode");
            // The mode command only sets the first byte to 1, which the existing comment describes
            // as enabled.
            byte[] vIsEnabled = new byte[4];        // 0x0 = NO , 0x1 = YES
            vIsEnabled[0] = 0x01;
            ExcuteBIOSWmiCommandAsync(MacrokeyCmdMarlins, MacroKeyModeCmdTypeSetMarlins, 4,
                vIsEnabled, 0);
        }
    }
}
