/*
 * Runs ThreadedUpdate's update thread body in this process through reflection on its private
 * members, against a Mono registry in a fresh temp folder. Lists and plug-in DLLs are served from
 * temp folders as file URIs. The messages left in ThreadedUpdate's status queue are read back as
 * "Colour: text" lines. Run waits for the thread and answers any dialog it opens, so tests can
 * check both the log and the registry values left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace JalviLia.Tests
{
    //Runs ThreadedUpdate's update thread body in this process, as many times as the tests need.
    public class UpdateTests
    {
        /// <summary>
        /// The same key as UpdateFuncs.FilterKey, which is private there.
        /// </summary>
        const string FilterKey = "SOFTWARE\\Decal\\NetworkFilters\\{108ED493-48AD-42A6-AADC-EF773E4F185A}";
        const string Tank = "{11111111-0000-0000-0000-000000000001}";
        const string Goodies = "{11111111-0000-0000-0000-000000000002}";
        /// <summary>
        /// VVS is also the prerequisite GUID in HostTests' blocked entry.
        /// </summary>
        const string VVS = "{DBAC9286-B38D-4570-961F-D4D9349AE3D4}";

        /// <summary>
        /// ThreadedUpdate's private status queue, read through reflection.
        /// </summary>
        static readonly ThreadSafeQueue<stringcolor> queue;

        static UpdateTests()
        {
            // Set before any registry access, so that every test in the class shares one fresh
            // Mono registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(NewDir(), "registry"));
            queue = (ThreadSafeQueue<stringcolor>)typeof(ThreadedUpdate).GetField("statusmessagequeue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Connects UpdateFuncs' LogMessage to ThreadedUpdate's private AddLogMsg, so lines
            // logged by UpdateFuncs, such as "Fetching ...", end up in the same queue.
            UpdateFuncs.LogMessage += (UpdateFuncs.delStringColor)Delegate.CreateDelegate(typeof(UpdateFuncs.delStringColor),
                typeof(ThreadedUpdate).GetMethod("AddLogMsg", BindingFlags.NonPublic | BindingFlags.Static));
        }

        /// <summary>
        /// Returns a new empty folder under the temp path on each call. The folder is never
        /// deleted.
        /// </summary>
        internal static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Wraps entries in an updatelist root and returns the list's file URI. Relative file
        /// attributes then resolve into dir.
        /// </summary>
        internal static string WriteList(string dir, string entries)
        {
            File.WriteAllText(Path.Combine(dir, "list.xml"), "<updatelist>" + entries + "</updatelist>");
            return new Uri(Path.Combine(dir, "list.xml")).AbsoluteUri;
        }

        /// <summary>
        /// Saves an empty dynamic assembly as name.dll in dir, with a version resource built from
        /// the assembly version. GetInstalledComponentInfo reads that version back.
        /// </summary>
        static void WritePlugin(string dir, string name, string version)
        {
            AssemblyName n = new AssemblyName(name);
            n.Version = new Version(version);
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(n, AssemblyBuilderAccess.Save, dir);
            ab.DefineDynamicModule(name, name + ".dll");
            ab.DefineVersionInfoResource();
            ab.Save(name + ".dll");
        }

        /// <summary>
        /// The entry's file is always name + ".dll", which WritePlugin is expected to have put next
        /// to the list.
        /// </summary>
        static string Entry(string guid, string name, string type, string version)
        {
            return "<entry guid='" + guid + "' name='" + name + "' type='" + type + "' version='" + version + "' file='" + name + ".dll'/>";
        }

        static RegistryKey FilterSettings()
        {
            return Registry.LocalMachine.CreateSubKey(FilterKey);
        }

        /// <summary>
        /// Stores the thread in ThreadedUpdate's private updatethread field before starting it, so
        /// that ThreadedUpdate.Stop in StopEndsAnUpdateThatIsWaiting acts on it.
        /// </summary>
        static Thread StartUpdate(string url)
        {
            using (RegistryKey k = FilterSettings()) k.SetValue("UpdateListURL", url);
            Thread t = new Thread(() => typeof(ThreadedUpdate).GetMethod("UpdateThreadEntry", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            typeof(ThreadedUpdate).GetField("updatethread", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, t);
            t.Start();
            return t;
        }

        static List<string> Lines()
        {
            List<string> lines = new List<string>();
            stringcolor s;
            while (queue.TryDequeue(out s, ""))
                lines.Add(s.C.Name + ": " + s.S);
            return lines;
        }

        //Runs the update with this list, answering a bundle plug-in box with answer; asked tells whether a box was shown.
        static List<string> Run(string url, DialogResult answer, out bool asked)
        {
            Thread t = StartUpdate(url);
            asked = false;
            while (!t.Join(100))
            {
                try
                {
                    Form f = Application.OpenForms[0];
                    asked = true;
                    f.Invoke(new Action(() => f.DialogResult = answer));
                }
                catch (Exception) { }
            }
            return Lines();
        }

        /// <summary>
        /// For runs that must not open any dialog.
        /// </summary>
        static List<string> Run(string url)
        {
            bool asked;
            List<string> lines = Run(url, DialogResult.Cancel, out asked);
            Assert.False(asked);
            return lines;
        }

        [Fact]
        public void OutOfDateComponentsAreUpdatedViewServiceFirst()
        {
            string served = NewDir(), installed = NewDir();
            WritePlugin(served, "Tank", "2.0.0.0");
            WritePlugin(served, "VVS", "1.1.0.0");
            WritePlugin(installed, "Tank", "1.0.0.0");
            // Tank 1.0 is registered in its own folder, while the list serves 2.0.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Decal\\Plugins\\" + Tank))
            {
                k.SetValue("Path", installed);
                k.SetValue("Assembly", "Tank.dll");
            }
            string url = WriteList(served, Entry(Tank, "Tank", "Plugin", "2.0.0.0") + Entry(VVS, "VVS", "Service", "1.1.0.0"));

            List<string> lines = Run(url);
            int vvs = lines.IndexOf("Green: Updated VVS to version 1.1.0.0");
            Assert.True(vvs > 0 && vvs < lines.IndexOf("Green: Updated Tank to version 2.0.0.0"), string.Join("\n", lines));
            // A second run finds everything current and logs only these three lines.
            Assert.Equal(new[] { "White: Fetching " + url, "White: Read updatelist, 2 entries parsed.", "White: Done." }, Run(url));
            // VVS had no registration, so it went to the default folder. The file is removed so
            // later tests do not find it installed.
            File.Delete(Path.Combine(UpdateFuncs.GetDefaultInstallDir(), "VVS.dll"));
            // An updated component stays in its registered folder instead of moving to the default
            // one.
            Assert.Equal(installed, UpdateFuncs.GetInstalledComponentInfo(new Guid(Tank), UpdateFuncs.eItemType.Plugin).InstallDirectory);
        }

        [Fact]
        public void UnmetPrerequisiteStopsTheUpdate()
        {
            // Tank needs VVS 1.0 as a Service, and no VVS is registered.
            string url = WriteList(NewDir(), "<entry guid='" + Tank + "' name='Tank' type='Plugin' version='2.0' file='Tank.dll'>"
                + "<prerequisite guid='" + VVS + "' type='Service' version='1.0'/></entry>");

            List<string> lines = Run(url);
            Assert.Contains("White: Can't update Tank because prerequisite " + new Guid(VVS) + " is not met.", lines);
            Assert.Contains("Red: Please re-run the Virindi tools installer.", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("White: Fetching file:") && l.EndsWith("Tank.dll"));
        }

        [Fact]
        public void NewBundlePluginIsOfferedAndTheAnswerKept()
        {
            string served = NewDir();
            WritePlugin(served, "Goodies", "1.5.0.0");
            string url = WriteList(served, Entry(Goodies, "Goodies", "Plugin", "1.5.0.0"));
            // The Guid is formatted as "D", without braces and in lower case.
            string cancel = "CANCEL_" + new Guid(Goodies);
            bool asked;

            // Cancel defers the install and writes no CANCEL_ value.
            Assert.Contains("Red: Deferred installation of Goodies. Will ask again next time.", Run(url, DialogResult.Cancel, out asked));
            Assert.True(asked);
            using (RegistryKey k = FilterSettings()) Assert.Null(k.GetValue(cancel));

            // No stores 1 under the CANCEL_ value, and the next run then only warns without
            // opening a box.
            Assert.Contains("Red: Installation of Goodies canceled. To install it, you must run the bundle installer.", Run(url, DialogResult.No, out asked));
            using (RegistryKey k = FilterSettings()) Assert.Equal(1, k.GetValue(cancel));
            Assert.Contains("Yellow: Bundle plugin Goodies is not installed. Rerun the bundle installer to get it.", Run(url));

            // Removing the value lets the install be offered again.
            using (RegistryKey k = FilterSettings()) k.DeleteValue(cancel);
            Assert.Contains("Green: Installed Goodies, version 1.5.0.0", Run(url, DialogResult.Yes, out asked));
            UpdateFuncs.InstalledComponentInfo info = UpdateFuncs.GetInstalledComponentInfo(new Guid(Goodies), UpdateFuncs.eItemType.Plugin);
            // The file is deleted once its info has been read, so later tests do not see Goodies
            // installed.
            File.Delete(Path.Combine(UpdateFuncs.GetDefaultInstallDir(), "Goodies.dll"));
            Assert.True(info.Installed);
            Assert.Equal(UpdateFuncs.GetDefaultInstallDir(), info.InstallDirectory);
            Assert.Equal(new Version(1, 5, 0, 0), info.CurrentVersion);
        }

        [Fact]
        public void UnreadableListOrFileIsReportedAndTheRunEnds()
        {
            string url = new Uri(Path.Combine(NewDir(), "missing.xml")).AbsoluteUri;

            List<string> lines = Run(url);
            Assert.StartsWith("Red: Could not read the update list: ", lines[1]);
            Assert.Equal("White: Read updatelist, 0 entries parsed.", lines[2]);

            // VVS.dll is never written, so fetching it fails, and the run still ends with "Done."
            lines = Run(WriteList(NewDir(), Entry(VVS, "VVS", "Service", "1.1.0.0")));
            Assert.StartsWith("Red: Error: System.Net.WebException", lines[3]);
            Assert.Equal("White: Done.", lines[4]);
        }

        [Fact]
        public void StopEndsAnUpdateThatIsWaiting()
        {
            // Port 0 picks a free port. Nothing answers the connection, so the list request hangs.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Thread t = StartUpdate("http://" + server.LocalEndpoint + "/list.xml");
            while (!server.Pending()) Thread.Sleep(10);
            Thread.Sleep(500);

            ThreadedUpdate.Stop();
            // Stop must end the waiting thread within five seconds.
            Assert.True(t.Join(5000));
            server.Stop();
            Lines(); //empties the queue of the aborted run's lines for the next test
        }
    }
}
