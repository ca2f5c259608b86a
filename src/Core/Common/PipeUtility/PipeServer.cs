/*
 * Each line reaches the callback as a string, on the serving thread, one client at a time. When a
 * client closes its end, that pipe instance is disposed and a new one waits for the next client.
 * Because the thread is a background thread, it does not keep the process alive.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace IXVEVO.Valvara.Core.Common.PipeUtility
{
    // A named-pipe server on a background thread: each line that a client writes goes to receiveAct.
    public class PipeServer
    {
        private readonly string _pipeName;
        private readonly Action<object> _receiveAct;

        public PipeServer(string pipeName, Action<object> receiveAct)
        {
            _pipeName = pipeName;
            _receiveAct = receiveAct;
        }

        public void StartServer()
        {
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                using (var vPipe = new NamedPipeServerStream(_pipeName, PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances))
                using (var vReader = new StreamReader(vPipe))
                {
                    vPipe.WaitForConnection();
                    string vLine;
                    // ReadLine returns null once the client disconnects, which ends this
                    // connection.
                    while ((vLine = vReader.ReadLine()) != null)
                    {
                        _receiveAct(vLine);
                    }
                }
            }
        }
    }
}
