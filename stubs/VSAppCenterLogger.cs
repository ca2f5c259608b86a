// Stand-in for Valvara's App Center telemetry, an outside service: each event is written to the log, not sent.
using IXVEVO.Valvara.Core.Common.Extensions;

namespace IXVEVO.Valvara.Core.Common
{
    public class VSAppCenterLogger
    {
        public static VSAppCenterLogger Instance { get; } = new VSAppCenterLogger();

        public void SendEvent(string eventName, string message)
        {
            this.LogInfo($"AppCenter event {eventName}: {message}");
        }
    }
}
