/*
 * Runs Entry against the stubbed device, telemetry and BIOS helpers, checking the BIOS commands
 * the stub prints to a captured console. Each test seeds the per-user KeyboardMacro registry tree
 * and then starts the module. The constructor clears that tree and both device settings before it
 * redirects Console.Out, and Dispose restores the console and clears the tree again. Every test
 * therefore begins as a new user on a non-Phoenix device.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share the registry and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.Valvara.Background.MarlinsMacro.Tests
{
    public class EntryTests : IDisposable
    {
        const string RegKeyboardMacro = @"Software\IXVEVO\VALVARA Ally\KeyboardMacro";
        const string RegAssignments = RegKeyboardMacro + @"\Profiles\Current Profile\Key Assignments";
        /// <summary>
        /// This is the prefix the stub prints for the profile command; Profiles() strips it to
        /// leave the hex data.
        /// </summary>
        const string ProfileLine = "BIOS WMI command 0x20008 type 0x0F size 4096: ";

        readonly StringWriter _output = new StringWriter();
        readonly TextWriter _console = Console.Out;

        public EntryTests()
        {
            // Passing false makes the delete a no-op when the key does not exist yet.
            Registry.CurrentUser.DeleteSubKeyTree(RegKeyboardMacro, false);
            Environment.SetEnvironmentVariable("VALVARA_DEVICE", null);
            Environment.SetEnvironmentVariable("VALVARA_FOURZONE", null);
            Console.SetOut(_output);
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            Registry.CurrentUser.DeleteSubKeyTree(RegKeyboardMacro, false);
        }

        // Assigns a macro to a key; with no data the macro itself is missing.
        static void Assign(string key, string guid, int delayOption = 0, byte[] data = null, byte[] customData = null)
        {
            Registry.CurrentUser.CreateSubKey(RegAssignments).SetValue(key, guid);
            if (data == null)
            {
                return;
            }

            var vMacro = Registry.CurrentUser.CreateSubKey(RegKeyboardMacro + @"\Macros\" + guid);
            vMacro.SetValue("DelayOption", delayOption, RegistryValueKind.DWord);
            vMacro.SetValue("Data", data, RegistryValueKind.Binary);
            vMacro.SetValue("CustomData", customData ?? new byte[] { 0x0F }, RegistryValueKind.Binary);
        }

        string[] Lines()
        {
            // The pipe thread may still be writing; the split gives one entry per line, plus an
            // empty one after the last newline.
            lock (Console.Out)
            {
                return _output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            }
        }

        string[] Profiles()
        {
            // The result has one entry per profile command, in the order sent.
            return Lines().Where(l => l.StartsWith(ProfileLine)).Select(l => l.Substring(ProfileLine.Length)).ToArray();
        }

        /// <summary>
        /// For example, Bytes(3, "01") gives "01 01 01".
        /// </summary>
        static string Bytes(int count, string hex)
        {
            return string.Join(" ", Enumerable.Repeat(hex, count));
        }

        [Fact]
        public void StartSendsAssignedMacrosInSlotOrderAndSwitchesMacroModeOn()
        {
            Assign("P2", "{A}", 0, new byte[] { 0x0A, 0x0B });
            Assign("Ctrl+P1", "{B}", 3, new byte[] { 0x0E }, new byte[] { 0x0C, 0x0D });

            Assert.True(new Entry().Initial());

            // Exactly one profile command is sent at start, and the macro mode command that
            // follows carries the single byte 01.
            Assert.Equal(new[] { "01 0A 0B 01 01 01 01 0C 0D " + Bytes(24, "01") }, Profiles());
            Assert.Contains("BIOS WMI command 0x20008 type 0x17 size 4: 01", Lines());
        }

        [Fact]
        public void StartForNewUserCreatesEmptyKeyAssignments()
        {
            // With no registry tree present, Initial creates the key assignments itself.
            Assert.True(new Entry().Initial());

            var vAssignments = Registry.CurrentUser.OpenSubKey(RegAssignments);
            // A new user gets 30 slot names, each set to an empty string, and the profile then
            // holds 31 bytes of 01.
            Assert.Equal(30, vAssignments.GetValueNames().Length);
            Assert.All(vAssignments.GetValueNames(), n => Assert.Equal("", vAssignments.GetValue(n)));
            Assert.Contains("Fn+P6", vAssignments.GetValueNames());
            Assert.Equal(new[] { Bytes(31, "01") }, Profiles());
        }

        [Fact]
        public void PhoenixStartsOnlyWithFourZoneSupport()
        {
            Environment.SetEnvironmentVariable("VALVARA_DEVICE", "Phoenix");
            // On Phoenix without four-zone support, Initial fails before it sends any BIOS
            // command.
            Assert.False(new Entry().Initial());
            Assert.DoesNotContain(Lines(), l => l.StartsWith("BIOS"));

            // The stub reads the setting at each call, so setting it here is enough for the next
            // Initial.
            Environment.SetEnvironmentVariable("VALVARA_FOURZONE", "1");
            Assert.True(new Entry().Initial());
        }

        [Fact]
        public void PipeMessageAndUnlockSendTheCurrentMacrosAgain()
        {
            var vEntry = new Entry();
            Assert.True(vEntry.Initial());

            // P1 is assigned after start, so only a re-send can include it.
            Assign("P1", "{A}", 0, new byte[] { 0x0A });
            using (var vPipe = new NamedPipeClientStream(".", "IXVEVO.Valvara.Background.MarlinsMacro", PipeDirection.Out))
            {
                vPipe.Connect(5000);
                var vWriter = new StreamWriter(vPipe);
                vWriter.WriteLine("changed");
                vWriter.Flush();
            }

            // The pipe message is handled on the server thread, so this polls up to 100 times at
            // 50 ms each, about 5 seconds, for the second profile.
            for (int i = 0; i < 100 && Profiles().Length < 2; i++)
            {
                Thread.Sleep(50);
            }

            Assert.Equal("0A " + Bytes(30, "01"), Profiles().Last());

            Assign("P2", "{B}", 0, new byte[] { 0x0B });
            vEntry.UserUnlock();
            // UserUnlock sends before it returns, so the third profile is checked without waiting.
            Assert.Equal(3, Profiles().Length);
            Assert.Equal("0A 0B " + Bytes(29, "01"), Profiles().Last());
        }

        [Fact]
        public void MissingMacroIsEmptyAndPackingStopsBeforeOverflow()
        {
            // No data is given, so {MISSING} is assigned but has no Macros key.
            Assign("P1", "{MISSING}");
            Assign("P2", "{A}", 0, Enumerable.Repeat((byte) 0x0A, 4094).ToArray());
            Assign("P3", "{B}", 0, new byte[] { 0x0B });

            Assert.True(new Entry().Initial());

            // The line is 4096 bytes, the buffer size: P1's 01, P2's 4094 bytes and a final 01.
            // P3's 0B is absent because it would not fit.
            Assert.Equal(new[] { "01 " + Bytes(4094, "0A") + " 01" }, Profiles());
        }
    }
}
