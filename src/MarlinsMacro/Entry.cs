/*
 * Pushes keyboard macro data to the BIOS at startup and again when a pipe message arrives or the
 * user unlocks. Initial can turn the feature off for one device type, then starts the pipe server
 * and creates and initializes the macro item, whose own initialization sends the first push.
 */
using IXVEVO.Valvara.Background.MarlinsMacro.WorkItems;
using IXVEVO.Valvara.Core.Background.Basic;
using IXVEVO.Valvara.Core.Common.Extensions;
using IXVEVO.Valvara.Core.Common.PipeUtility;
using IXVEVO.Valvara.Core.Model.Device.Models;

namespace IXVEVO.Valvara.Background.MarlinsMacro
{
    public class Entry : BaseEntry
    {
        PipeServer _pServer;
        MarlinsMacroItem _macroItem;
        public override bool Initial()
        {
            
            // Returns false without starting the pipe server when the device is of this type and
            // FourZoneHelper does not report support.
            if(DeviceModel.Instance.GetDevice() == Core.Model.Device.Models.DeviceEnums.DeviceType.Phoenix && !FourZoneHelper.IsSupported)
            {
                this.LogInfo($"MarlinsMacro this platform don't support wmi macro");
                return false;
            }

            _pServer = new PipeServer(
               pipeName: "IXVEVO.Valvara.Background.MarlinsMacro",
               receiveAct: OnPipeRecevie
               );
            _pServer.StartServer();

            _macroItem = new MarlinsMacroItem();
            return _macroItem.Initialize();
        }
        /// <summary>
        /// The message content is only logged; any message makes SetMacroData reread the registry
        /// and resend everything.
        /// </summary>
        private void OnPipeRecevie(object Msg)
        {
            this.LogInfo($"MarlinsMacro OnPipeRecevie {Msg.ToString()}");
            _macroItem.SetMacroData();
        }
       
        public override void UserUnlock()
        {
            this.LogInfo($"MarlinsMacro UserUnlock");
            _macroItem.SetMacroData();
        }
    }
}
