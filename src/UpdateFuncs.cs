/*
 * Reads Decal's component registrations in HKLM and updates components from an XML list.
 * GetUpdateList reads the list's URL from the filter's own key, then downloads the list and parses
 * it into entries keyed by GUID. GetInstalledComponentInfo reads a component's registered folder
 * and file, and takes the version from that file's version resource. DoUpdate downloads an entry's
 * file, then writes the file and its registration while holding CanExitLock. Progress and failures
 * go out through the LogMessage event, and are dropped when no handler is attached.
 * MessageBoxIndirect shows a Windows Forms message box with or without an owner window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace JalviLia
{
    static class UpdateFuncs
    {
        public delegate void delStringColor(string s, Color c);
        /// <summary>
        /// Raised by Log for each status line, with the colour the line should be shown in.
        /// </summary>
        public static event delStringColor LogMessage;

        //Held while files and registry values are written, so that the update thread is never aborted halfway.
        public static readonly object CanExitLock = new object();

        /// <summary>
        /// Path under HKLM of the filter's own settings key, which holds UpdateListURL.
        /// </summary>
        const string FilterKey = "SOFTWARE\\Decal\\NetworkFilters\\{108ED493-48AD-42A6-AADC-EF773E4F185A}";

        /// <summary>
        /// Values are cast to int to index ItemTypeKeys, so a value added here without a matching
        /// key name makes KindKey throw IndexOutOfRangeException.
        /// </summary>
        public enum eItemType
        {
            Plugin,
            LootPlugin,
            Service,
            NetworkFilter
        }

        //Where Decal registers each kind, in eItemType order.
        static readonly string[] ItemTypeKeys = { "Plugins", "LootPlugins", "Services", "NetworkFilters" };

        static string KindKey(eItemType t)
        {
            // For example, NetworkFilter is 3 and gives "SOFTWARE\Decal\NetworkFilters".
            return "SOFTWARE\\Decal\\" + ItemTypeKeys[(int)t];
        }

        static string RegistrationKey(eItemType t, Guid g)
        {
            // Format "B" puts the GUID in braces with hyphens, and ToUpper makes the hex digits
            // upper case, giving for example ...\Plugins\{11111111-0000-0000-0000-000000000001}.
            return KindKey(t) + "\\" + g.ToString("B").ToUpper();
        }

        static void Log(string s, Color c)
        {
            // With no subscriber the message is dropped.
            if (LogMessage != null)
                LogMessage(s, c);
        }

        /// <summary>
        /// A component named by GUID and kind, with the version it must have.
        /// </summary>
        public class Prerequisite
        {
            public Guid GUID;
            public eItemType IType;
            public Version Version;
        }

        /// <summary>
        /// One list entry: a component with a display name, the absolute Uri of its file and the
        /// components it needs.
        /// </summary>
        public class UpdateEntry : Prerequisite
        {
            public string Name;
            public Uri File;
            public List<Prerequisite> Prerequisites = new List<Prerequisite>();
        }

        /// <summary>
        /// Reads the guid, type and version attributes, with the type matched case-insensitively. A
        /// missing or malformed attribute makes the Guid or Version constructor or Enum.Parse
        /// throw, and inside GetUpdateList that empties the whole result.
        /// </summary>
        static T ParseComponent<T>(XmlElement x) where T : Prerequisite, new()
        {
            T ret = new T();
            ret.GUID = new Guid(x.GetAttribute("guid"));
            ret.IType = (eItemType)Enum.Parse(typeof(eItemType), x.GetAttribute("type"), true);
            ret.Version = new Version(x.GetAttribute("version"));
            return ret;
        }

        /// <summary>
        /// Returns every list entry keyed by GUID, or an empty dictionary, with a red log line,
        /// when anything fails.
        /// </summary>
        public static Dictionary<Guid, UpdateEntry> GetUpdateList()
        {
            Dictionary<Guid, UpdateEntry> ret = new Dictionary<Guid, UpdateEntry>();
            try
            {
                string url = null;
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(FilterKey))
                {
                    if (k != null)
                        url = k.GetValue("UpdateListURL") as string;
                }
                // A missing key, a missing value or a value that is not a string all end here, and
                // the catch below turns that into an empty list.
                if (url == null)
                    throw new Exception("UpdateListURL is not set in HKLM\\" + FilterKey);

                Log("Fetching " + url, Color.White);
                XmlDocument doc = new XmlDocument();
                using (WebClient wc = new WebClient())
                {
                    doc.LoadXml(wc.DownloadString(url));
                }

                // Only entry elements directly under an updatelist root are read, so a list with
                // another root gives no entries.
                foreach (XmlElement x in doc.SelectNodes("/updatelist/entry"))
                {
                    UpdateEntry e = ParseComponent<UpdateEntry>(x);
                    e.Name = x.GetAttribute("name");
                    e.File = new Uri(new Uri(url), x.GetAttribute("file"));
                    foreach (XmlElement p in x.SelectNodes("prerequisite"))
                        e.Prerequisites.Add(ParseComponent<Prerequisite>(p));
                    // An entry whose GUID appears twice replaces the earlier one.
                    ret[e.GUID] = e;
                }
            }
            catch (Exception ex)
            {
                // Entries parsed before the failure are dropped, so callers get either the whole
                // list or nothing.
                ret.Clear();
                Log("Could not read the update list: " + ex.Message, Color.Red);
            }
            return ret;
        }

        public class InstalledComponent
        {
            public Guid GUID;
            public eItemType IType;
        }

        /// <summary>
        /// Lists every GUID registered under each kind's key. A kind whose key is missing is
        /// skipped, and so is any subkey whose name is not a GUID. A GUID registered under two
        /// kinds is listed twice.
        /// </summary>
        public static List<InstalledComponent> GetAllInstalledComponents()
        {
            List<InstalledComponent> ret = new List<InstalledComponent>();
            foreach (eItemType t in Enum.GetValues(typeof(eItemType)))
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(KindKey(t)))
                {
                    if (k == null) continue;
                    foreach (string n in k.GetSubKeyNames())
                    {
                        InstalledComponent c = new InstalledComponent();
                        if (!Guid.TryParse(n, out c.GUID)) continue;
                        c.IType = t;
                        ret.Add(c);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Until GetInstalledComponentInfo fills it in, this means not installed, with no version,
        /// and the folder defaults to the one holding this assembly.
        /// </summary>
        public class InstalledComponentInfo
        {
            public bool Installed;
            public Version CurrentVersion;
            public string InstallDirectory = GetDefaultInstallDir();
        }

        /// <summary>
        /// With no registration key, the defaults are returned. With a key but no file on disk,
        /// Installed stays false and CurrentVersion null, but InstallDirectory is the registered
        /// Path. The version comes from the file's version resource, not from its assembly version.
        /// </summary>
        public static InstalledComponentInfo GetInstalledComponentInfo(Guid g, eItemType t)
        {
            InstalledComponentInfo ret = new InstalledComponentInfo();
            string file;
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RegistrationKey(t, g)))
            {
                if (k == null) return ret;
                // A missing Path value leaves InstallDirectory empty, and the file is then looked
                // for relative to the working directory.
                ret.InstallDirectory = (string)k.GetValue("Path", "");
                file = Path.Combine(ret.InstallDirectory, (string)k.GetValue("Assembly", ""));
            }
            if (!File.Exists(file)) return ret;

            FileVersionInfo v = FileVersionInfo.GetVersionInfo(file);
            ret.CurrentVersion = new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
            ret.Installed = true;
            return ret;
        }

        /// <summary>
        /// Installs e's file into dir and points e's registration at it. Download errors are thrown
        /// before anything is written, and no version is compared here.
        /// </summary>
        public static void DoUpdate(UpdateEntry e, string dir)
        {
            Log("Fetching " + e.File, Color.White);
            byte[] data;
            // The whole file is downloaded into memory before CanExitLock is taken, so a slow
            // download never holds the lock.
            using (WebClient wc = new WebClient())
            {
                data = wc.DownloadData(e.File);
            }
            string file = Path.GetFileName(e.File.LocalPath);

            lock (CanExitLock)
            {
                Directory.CreateDirectory(dir);
                // An existing file of that name is overwritten. Because the file is written first,
                // a failed write leaves the registration untouched.
                File.WriteAllBytes(Path.Combine(dir, file), data);
                // CreateSubKey opens the key or creates it. Path and Assembly are the two values
                // GetInstalledComponentInfo reads back.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RegistrationKey(e.IType, e.GUID)))
                {
                    k.SetValue("Path", dir);
                    k.SetValue("Assembly", file);
                }
            }
        }

        /// <summary>
        /// The folder of the assembly holding this code, which is where components without a
        /// registration are installed by default.
        /// </summary>
        public static string GetDefaultInstallDir()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Set Modality and Owner after construction and before Show.
        /// </summary>
        public class MessageBoxIndirect
        {
            public enum MessageBoxExModality
            {
                AppModal,
                SystemModal
            }

            public MessageBoxExModality Modality = MessageBoxExModality.AppModal;
            public IntPtr Owner = IntPtr.Zero;

            string text;
            string caption;
            MessageBoxButtons buttons;
            MessageBoxIcon icon;
            MessageBoxDefaultButton defaultbutton;

            public MessageBoxIndirect(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultbutton)
            {
                this.text = text;
                this.caption = caption;
                this.buttons = buttons;
                this.icon = icon;
                this.defaultbutton = defaultbutton;
            }

            /// <summary>
            /// When Owner is set, Modality is ignored and the box is modal to that window.
            /// </summary>
            public DialogResult Show()
            {
                //Windows Forms has no system modal box: the nearest is one on the default desktop, which can't have an owner.
                if (Owner == IntPtr.Zero)
                    return MessageBox.Show(text, caption, buttons, icon, defaultbutton, Modality == MessageBoxExModality.SystemModal ? MessageBoxOptions.DefaultDesktopOnly : 0);
                // OwnerWindow wraps the raw handle, because MessageBox.Show takes an IWin32Window
                // as its owner.
                return MessageBox.Show(new OwnerWindow(Owner), text, caption, buttons, icon, defaultbutton);
            }

            class OwnerWindow : IWin32Window
            {
                public OwnerWindow(IntPtr handle) { Handle = handle; }
                public IntPtr Handle { get; private set; }
            }
        }
    }
}
