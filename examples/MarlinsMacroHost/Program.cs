// Example host: does the part of Valvara's background service that starts this module, so that each
// of its jobs can be run by hand. "unlock" unlocks the session; any other line goes to the module's pipe.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using IXVEVO.Valvara.Background.MarlinsMacro;
using IXVEVO.Valvara.Core.Background.Basic;

namespace MarlinsMacroHost
{
    public static class Program
    {
        public static int Main()
        {
            BaseEntry vEntry = new Entry();
            if (!vEntry.Initial())
            {
                Console.WriteLine("MarlinsMacro did not start");
                return 1;
            }

            Console.WriteLine("MarlinsMacro started");
            string vLine;
            while ((vLine = Console.ReadLine()) != null)
            {
                if (vLine == "unlock")
                {
                    vEntry.UserUnlock();
                }
                else if (vLine.Length > 0)
                {
                    // Each line opens its own connection; the server reads until the client
                    // closes, so leaving this block ends the message.
                    using (var vPipe = new NamedPipeClientStream(".", "IXVEVO.Valvara.Background.MarlinsMacro",
                        PipeDirection.Out))
                    {
                        // Waits at most 5000 ms, then throws TimeoutException if the module's pipe
                        // server is not listening.
                        vPipe.Connect(5000);
                        var vWriter = new StreamWriter(vPipe);
                        vWriter.WriteLine(vLine);
                        // The writer is never disposed, so without Flush the line would stay in
                        // its buffer and never reach the pipe.
                        vWriter.Flush();
                    }
                }
            }

            // The module handles a pipe message on its own thread: give it time before the host ends.
            Thread.Sleep(1000);
            return 0;
        }
    }
}
