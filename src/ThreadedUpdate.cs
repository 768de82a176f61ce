/*
 * Performs the update pass. Start launches a worker thread that reads the update list and
 * installed components, applies updates and queues status lines. A 300 ms WinForms timer, ticking
 * on the starting thread, drains that queue into DisplayBox. When the worker sets done, the timer
 * flushes the rest and then either unloads the filter or marks DisplayBox done, depending on
 * needsomething. Stop disposes the timer and aborts the worker while holding
 * UpdateFuncs.CanExitLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace JalviLia
{
    static class ThreadedUpdate
    {
        static Thread updatethread;
        static System.Windows.Forms.Timer updatetimer;
        /// <summary>
        /// Owner window for the install prompts, set by Start.
        /// </summary>
        static IntPtr MYHWND;

        /// <summary>
        /// The queue is cleared before the worker starts. Hooking LogMessage routes messages raised
        /// by UpdateFuncs through the same queue, so only the timer touches DisplayBox.
        /// </summary>
        public static void Start(IntPtr pMYHWND)
        {
            MYHWND = pMYHWND;
            statusmessagequeue.Clear();
            UpdateFuncs.LogMessage += new UpdateFuncs.delStringColor(AddLogMsg);
            updatethread = new Thread(new ThreadStart(UpdateThreadEntry));
            updatethread.Start();
            updatetimer = new System.Windows.Forms.Timer();
            updatetimer.Tick += new EventHandler(updatetimer_Tick);
            // At 300 ms, queued lines appear within about a third of a second.
            updatetimer.Interval = 300;
            updatetimer.Start();
        }

        static void AddLogMsg(string a, System.Drawing.Color c)
        {
            statusmessagequeue.Enqueue(new stringcolor(a, c));
        }

        /// <summary>
        /// Because the lock on UpdateFuncs.CanExitLock is taken first, the abort is issued only
        /// while no other thread holds that lock.
        /// </summary>
        public static void Stop()
        {
            if (updatetimer != null)
            {
                updatetimer.Dispose();
                updatetimer = null;
            }
            if (updatethread.IsAlive)
            {
                lock (UpdateFuncs.CanExitLock)
                {
                    updatethread.Abort();
                }
            }
        }

        static ThreadSafeQueue<stringcolor> statusmessagequeue = new ThreadSafeQueue<stringcolor>();
        /// <summary>
        /// Set by the worker as its very last step.
        /// </summary>
        static bool done = false;
        /// <summary>
        /// Set once the final handling is done, so every later tick returns at once.
        /// </summary>
        static bool saiddone = false;
        /// <summary>
        /// Set when any plugin entry is out of date or missing, or when any entry throws. It
        /// decides between unloading and leaving the box open.
        /// </summary>
        static bool needsomething = false;

        static void updatetimer_Tick(object sender, EventArgs e)
        {
            if (saiddone) return;
            stringcolor s;
            // The empty string converts implicitly to a white stringcolor, which serves as the out
            // value when nothing is queued.
            while (statusmessagequeue.TryDequeue(out s, ""))
            {
                DisplayBox.AddText(s);
            }

            if (done)
            {
                // The second drain catches lines queued after the first loop ended but before done
                // was read.
                while (statusmessagequeue.TryDequeue(out s, ""))
                {
                    DisplayBox.AddText(s);
                }

                if (!needsomething) FilterCore.Unload();
                else DisplayBox.Done = true;

                saiddone = true;
            }
        }

        static void UpdateThreadEntry()
        {
            //Get updatelist
            Dictionary<Guid, UpdateFuncs.UpdateEntry> MyUpdateList = UpdateFuncs.GetUpdateList();
            // The string converts implicitly to a white stringcolor.
            statusmessagequeue.Enqueue("Read updatelist, " + MyUpdateList.Count + " entries parsed.");
            //Get installed list
            List<UpdateFuncs.InstalledComponent> MyInstalledList = UpdateFuncs.GetAllInstalledComponents();

            // This pass runs only when VirindiViewService is not loaded. It handles only the entry
            // with the fixed GUID, updates it into its existing directory without checking
            // prerequisites, and sets needsomething only on error.
            if (!FilterCore.IsVVSRunningNow())
            {
                //Do the VVS updates first.
                foreach (KeyValuePair<Guid, UpdateFuncs.UpdateEntry> i in MyUpdateList)
                {
                    if (i.Key != new Guid("{DBAC9286-B38D-4570-961F-D4D9349AE3D4}")) continue;

                    try
                    {
                        UpdateFuncs.InstalledComponentInfo iinfo = UpdateFuncs.GetInstalledComponentInfo(i.Key, i.Value.IType);
                        // Equal versions count as current, so the entry is skipped.
                        if(iinfo.Installed && iinfo.CurrentVersion >= i.Value.Version) 
                            continue;

                        UpdateFuncs.DoUpdate(i.Value, iinfo.InstallDirectory);
                        statusmessagequeue.Enqueue(new stringcolor("Updated " + i.Value.Name + " to version " + i.Value.Version,System.Drawing.Color.Green));
                    }
                    catch (Exception ex)
                    {
                        statusmessagequeue.Enqueue(new stringcolor("Error: " + ex.ToString(), System.Drawing.Color.Red));
                        needsomething = true;
                    }
                }
            }

            //Now do everything else.
            foreach (KeyValuePair<Guid, UpdateFuncs.UpdateEntry> i in MyUpdateList)
            {
                try
                {
                    //If the component is not a plugin or loot plugin, skip it.
                    if ((i.Value.IType != UpdateFuncs.eItemType.Plugin) && (i.Value.IType != UpdateFuncs.eItemType.LootPlugin)) continue;

                    UpdateFuncs.InstalledComponentInfo iinfo = UpdateFuncs.GetInstalledComponentInfo(i.Key, i.Value.IType);
                    //If we have the component and it is current, skip it.
                    if (iinfo.Installed && iinfo.CurrentVersion >= i.Value.Version)
                        continue;

                    //Update must take place! Get some Internet on up in this place.

                    needsomething = true;

                    //First, check our pre-reqs.
                    bool cancelforprereqs = false;
                    // Each prerequisite must be installed at no lower than its listed version. The
                    // first failure logs two lines and skips the whole entry.
                    foreach (UpdateFuncs.Prerequisite p in i.Value.Prerequisites)
                    {
                        UpdateFuncs.InstalledComponentInfo pinfo = UpdateFuncs.GetInstalledComponentInfo(p.GUID,p.IType);

                        if ((!pinfo.Installed) || (pinfo.CurrentVersion < p.Version))
                        {
                            statusmessagequeue.Enqueue(new stringcolor("Can't update " + i.Value.Name +" because prerequisite " + p.GUID + " is not met.", System.Drawing.Color.White));
                            statusmessagequeue.Enqueue(new stringcolor("Please re-run the Virindi tools installer.", System.Drawing.Color.Red));
                            cancelforprereqs = true;
                            break; //leave the foreach
                        }
                    }

                    if (cancelforprereqs) continue; //go to the next entry of the outer foreach

                    // An installed but outdated component updates in place. A missing one triggers
                    // a prompt unless it was refused before.
                    if (iinfo.Installed)
                    {
                        //If it is installed, but out of date, just go ahead without asking.
                        UpdateFuncs.DoUpdate(i.Value, iinfo.InstallDirectory);

                        statusmessagequeue.Enqueue(new stringcolor("Updated " + i.Value.Name + " to version " + i.Value.Version, System.Drawing.Color.Green));
                    }
                    else
                    {
                        //First, check to see if they turned down this one already.
                        RegistryKey theirkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Decal\\NetworkFilters\\{108ED493-48AD-42A6-AADC-EF773E4F185A}");
                        // A CANCEL_ value of 1 for the entry's GUID records an earlier No.
                        // GetValue returns the default 0 when the value is absent.
                        if (theirkey != null)
                        {
                            if (((int)theirkey.GetValue("CANCEL_" + i.Key.ToString(), 0)) == 1)
                            {
                                theirkey.Close();
                                statusmessagequeue.Enqueue(new stringcolor("Bundle plugin " + i.Value.Name + " is not installed. Rerun the bundle installer to get it.", System.Drawing.Color.Yellow));
                                continue; //go to the next entry
                            }
                            theirkey.Close();
                        }

                        //They don't have the thing and they haven't said no before, so ask 'em.
                        string defaultdir = UpdateFuncs.GetDefaultInstallDir();
                        string msg = "New bundle plugin available: " + i.Value.Name + ".\nInstall now to \"" + defaultdir + "\"?\nIf you choose no, you may install it later by rerunning the bundle installer.";
                        // The prompt is system-modal and owned by Decal's window, offering Yes, No
                        // and Cancel with Yes as the default.
                        UpdateFuncs.MessageBoxIndirect mb = new UpdateFuncs.MessageBoxIndirect(msg, "JalviLia", MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                        mb.Modality = UpdateFuncs.MessageBoxIndirect.MessageBoxExModality.SystemModal;
                        mb.Owner = MYHWND;
                        DialogResult res = mb.Show();

                        // Yes installs to the default directory. No stores the refusal flag when
                        // the key opens writable, so that run and later runs only print the bundle
                        // message. Cancel or any other result logs a line and asks again next run.
                        switch (res)
                        {
                            case DialogResult.Yes:
                                //They said yes, so just go ahead and do it.
                                UpdateFuncs.DoUpdate(i.Value, defaultdir);
                                statusmessagequeue.Enqueue(new stringcolor("Installed " + i.Value.Name + ", version " + i.Value.Version, System.Drawing.Color.Green));
                                break;
                            case DialogResult.No:
                                //They said no, so record this.
                                RegistryKey ourkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Decal\\NetworkFilters\\{108ED493-48AD-42A6-AADC-EF773E4F185A}",true);
                                if (ourkey != null)
                                {
                                    ourkey.SetValue("CANCEL_" + i.Key.ToString(), 1);
                                    ourkey.Close();
                                }

                                statusmessagequeue.Enqueue(new stringcolor("Installation of " + i.Value.Name + " canceled. To install it, you must run the bundle installer.", System.Drawing.Color.Red));
                                break;
                            default:
                                statusmessagequeue.Enqueue(new stringcolor("Deferred installation of " + i.Value.Name + ". Will ask again next time.", System.Drawing.Color.Red));
                                break;
                        }

                    }


                }
                catch (Exception ex)
                {
                    // An exception in one entry is logged in red and sets needsomething, then the
                    // loop moves to the next entry.
                    statusmessagequeue.Enqueue(new stringcolor("Error: " + ex.ToString(), System.Drawing.Color.Red));
                    needsomething = true;
                }
            }

            // "Done." is queued before done is set, so the timer's final drain always includes it.
            statusmessagequeue.Enqueue("Done.");
            done = true;
        }

    }
}
