/*
 * Runs stubs/DecalHost under mono as a child process, giving it its own working folder and Mono
 * registry. Each test drives it by writing commands to standard input and waiting for text on
 * standard output. Loaded brings a host to the point where the HUD is open. Each test then sends
 * clicks, a device loss, a dispatched message or quit, and checks the order of what the host
 * prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace JalviLia.Tests
{
    //Each test starts stubs/DecalHost, since a filter loads once per process.
    public class HostTests
    {
        //A plug-in whose prerequisite is missing: the run needs something, so the HUD stays with "Close".
        const string Blocked = "<entry guid='{11111111-0000-0000-0000-000000000001}' name='Tank' type='Plugin' version='2.0' file='Tank.dll'>"
            + "<prerequisite guid='{DBAC9286-B38D-4570-961F-D4D9349AE3D4}' type='Service' version='1.0'/></entry>";

        /// <summary>
        /// One DecalHost process. Its output is gathered on a reader thread into a buffer guarded
        /// by its own lock, and seen marks how much of that buffer Next has already consumed.
        /// </summary>
        class Host : IDisposable
        {
            public readonly string Dir = UpdateTests.NewDir();
            readonly Process p;
            readonly StringBuilder output = new StringBuilder();
            int seen;

            public Host(string url)
            {
                // The list URL is the only argument, which DecalHost writes into the filter's key.
                // An empty url leaves DecalHost with no arguments, so no URL is written.
                ProcessStartInfo i = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DecalHost.exe") + " " + url);
                i.UseShellExecute = false;
                i.RedirectStandardInput = true;
                i.RedirectStandardOutput = true;
                i.WorkingDirectory = Dir;
                // The Mono registry and any file the host writes to a relative path stay in Dir,
                // where the lost-device test looks for the error file.
                i.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
                p = Process.Start(i);
                // The handler is attached before BeginOutputReadLine starts the reading, so no
                // line is missed.
                p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                p.BeginOutputReadLine();
            }

            public void Send(string command) { p.StandardInput.WriteLine(command); }

            //Waits for text printed after the last text waited for, and returns what was printed up to it.
            public string Next(string text)
            {
                // Checks up to 300 times, 100 ms apart, so Next gives up after about 30 seconds.
                for (int i = 0; i < 300; i++, Thread.Sleep(100))
                {
                    lock (output)
                    {
                        // The search starts at seen, so text that appeared before the last match,
                        // such as an earlier "HUD removed", is never matched again.
                        int at = output.ToString().IndexOf(text, seen);
                        if (at < 0) continue;
                        // For example, with seen at 10 and "HUD removed" (11 characters) found at
                        // 40, this returns characters 10 to 50 and moves seen to 51.
                        // DoesNotContain checks therefore cover only the output between two waits.
                        string ret = output.ToString(seen, at + text.Length - seen);
                        seen = at + text.Length;
                        return ret;
                    }
                }
                throw new TimeoutException("\"" + text + "\" not printed: " + output);
            }

            public int Quit()
            {
                // Closing standard input makes the host's ReadLine return null, so the host stops
                // the filter and exits.
                p.StandardInput.Close();
                p.WaitForExit();
                return p.ExitCode;
            }

            public void Dispose()
            {
                if (!p.HasExited) Quit();
            }
        }

        /// <summary>
        /// Starts a host with the given entries and waits until the filter has loaded, message
        /// 0xF628 has been dispatched and the HUD has been drawn up to its "Cancel" text.
        /// </summary>
        static Host Loaded(string entries)
        {
            Host h = new Host(UpdateTests.WriteList(UpdateTests.NewDir(), entries));
            h.Next("Preload lock counter: 1");
            h.Send("msg F628");
            h.Next("HUD created at (20,20)-(420,180)");
            h.Next("Cancel");
            return h;
        }

        [Fact]
        public void PluginHostReportOpensTheHudUntilTheRunEnds()
        {
            using (Host h = Loaded(Blocked))
            {
                Assert.DoesNotContain("HUD removed", h.Next(": Close"));
            }
        }

        [Fact]
        public void RunWithNothingToDoUnloadsTheFilter()
        {
            using (Host h = Loaded(""))
            {
                h.Next("HUD removed");
                h.Next("Preload lock counter: 0");
                h.Next("VVS bootstrap: chain load continues");
            }
        }

        [Fact]
        public void SecondGameClientOnlyResumesTheBootstrap()
        {
            // A copy of /bin/sleep named acclient, so that two processes of that name run while
            // the filter handles 0xF628.
            string client = Path.Combine(UpdateTests.NewDir(), "acclient");
            File.Copy("/bin/sleep", client);
            using (Process a = Process.Start(client, "60"), b = Process.Start(client, "60"))
            using (Host h = new Host(""))
            {
                h.Send("msg F628");
                Assert.DoesNotContain("HUD created", h.Next("VVS bootstrap: chain load continues"));
                a.Kill();
                b.Kill();
            }
        }

        [Fact]
        public void ClickOnTheButtonUnloadsAndOtherClicksAreEaten()
        {
            using (Host h = Loaded(Blocked))
            {
                h.Next(": Close");
                // The lparam is 30 << 16 | 30. The point lies inside the HUD at (20,20)-(420,180),
                // and the click is eaten without unloading.
                h.Send("click 30 30");
                Assert.DoesNotContain("HUD removed", h.Next("Click eaten"));
                // Here lparam is 160 << 16 | 360, which is 10486120. This click unloads the
                // filter, and the same click afterwards is no longer eaten.
                h.Send("click 360 160");
                h.Next("HUD removed");
                h.Next("VVS bootstrap: chain load continues");
                h.Send("click 360 160");
                h.Next("Click passed to the game");
            }
        }

        [Fact]
        public void LostDeviceRemovesTheHudAndTheErrorIsRecorded()
        {
            using (Host h = Loaded(Blocked))
            {
                // Raises DeviceLost on the stub render service that the host shares with the
                // filter.
                h.Send("lost");
                h.Next("HUD removed");
                h.Send("click 30 30");
                h.Next("Click eaten");
                //Under Mono the stand-in HUD is no COM object, so Marshal.ReleaseComObject throws before the HUD is made again.
                Assert.Contains("ReleaseComObject", File.ReadAllText(Path.Combine(h.Dir, "c:\\VAUF-error.txt")));
            }
        }

        [Fact]
        public void LoginUnloadsTheFilter()
        {
            using (Host h = Loaded(Blocked))
            {
                // Dispatching 0xF7DF unloads the filter just as an empty run does.
                h.Send("msg F7DF");
                h.Next("HUD removed");
                h.Next("Preload lock counter: 0");
                h.Next("VVS bootstrap: chain load continues");
            }
        }

        [Fact]
        public void QuitShutsTheFilterDown()
        {
            using (Host h = Loaded(Blocked))
            {
                // The host's reader stops at "quit", stops the filter on the form's thread and
                // exits with code 0.
                h.Send("quit");
                h.Next("HUD removed");
                h.Next("VVS bootstrap: chain load continues");
                Assert.Equal(0, h.Quit());
            }
        }
    }
}
