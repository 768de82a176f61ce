/*
 * Runs a one-time update pass inside a Decal network filter, driven by server messages. Message
 * type 0xF628 either starts the pass through Load, or, when more than one acclient process is
 * running, blocks it for good and releases the preload lock. Message types 0xF603 and 0xF7DF, and
 * Shutdown, end it through Unload. Startup and ContinueVVSBootstrap call a preload-lock increment
 * and its matching decrement on the Decal core through reflection, and the decrement also lets the
 * VirindiViewServiceBootstrap chainload continue. The static flags hasgoneonce and loaded make
 * Load act at most once and Unload act only after a Load.
 */
using System;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Microsoft.Win32;
using System.Reflection;
using Decal.Interop.Core;
using System.Diagnostics;

namespace JalviLia
{
    [FriendlyName("JalviLia")]
    public class FilterCore : FilterBase
    {
        /// <summary>
        /// Set from Host in Startup and cleared to null in Shutdown.
        /// </summary>
        internal static NetServiceHost MyHost;

        /// <summary>
        /// Once true, Load returns at once. Both Load and the multi-client branch of the message
        /// handler set it, and nothing resets it, so a second pass cannot start.
        /// </summary>
        static bool hasgoneonce = false;

        /// <summary>
        /// True only between a Load and the next Unload, so stopping the pass and continuing the
        /// bootstrap happen once per Load even though three callers reach Unload.
        /// </summary>
        static bool loaded = false;

        /// <summary>
        /// Prints the exception to debug output, then appends a separator, the executing assembly's
        /// version and the full exception text to an error-log file. The writer opens in append
        /// mode and is closed by the using block.
        /// </summary>
        internal static void HandleException(Exception exx)
        {
            Debug.Print(exx.ToString());

            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(@"c:\VAUF-error.txt", true))
            {
                sw.WriteLine("==========");
                sw.WriteLine(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                sw.WriteLine(exx.ToString());
            }
        }

        /// <summary>
        /// Subscribes to server messages first, then looks up the lock method by name. On a core
        /// without that method GetMethod yields null, so the call is skipped and nothing else
        /// changes.
        /// </summary>
        protected override void Startup()
        {
            try
            {
                MyHost = Host;

                ServerDispatch += new EventHandler<NetworkMessageEventArgs>(FilterCore_ServerDispatch);

                //With this flag, we can say "I want to delay loading until this is called"
                Type coretype = CoreManager.Current.GetType();
                MethodInfo miIncrementAssemblyPreloadLockCounter = null;
                try
                {
                    // An empty Type array selects the overload that takes no parameters.
                    miIncrementAssemblyPreloadLockCounter = coretype.GetMethod("IncrementAssemblyPreloadLockCounter", new Type[0]);
                }
                catch { }
                if (miIncrementAssemblyPreloadLockCounter != null)
                {
                    Debug.Print("VAUF: Incrementing preload lock counter.");
                    miIncrementAssemblyPreloadLockCounter.Invoke(CoreManager.Current, null);
                }

            }
            catch (Exception ex) { HandleException(ex); }
        }

        void FilterCore_ServerDispatch(object sender, NetworkMessageEventArgs e)
        {
            try
            {
                if (e.Message.Type == 0xF628) //pluginhost report
                {
                    // With two or more acclient processes the update pass is suppressed. With
                    // exactly one, Load runs with Decal's window handle, which later owns the
                    // install prompts.
                    Process[] myProc = Process.GetProcessesByName("acclient");
                    if (myProc.Length > 1)
                    {
                        //They forgot to load us when they ran plugin host
                        hasgoneonce = true;
                        //Undo our delayed loading, if we did it.
                        ContinueVVSBootstrap();
                    }
                    else
                    {
                        Load(Host.Decal.Hwnd);   
                    }
                }
                // Either login message type ends the pass. Repeats are harmless because Unload
                // returns when loaded is false.
                if(e.Message.Type == 0xF603 || e.Message.Type == 0xF7DF) //login succeed - can't use MessageType enum because of enum privilege difs
                {
                    Unload();
                }
            }
            catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// The flags are set before anything starts, so a second call returns early. DisplayBox is
        /// started before ThreadedUpdate because the updater's timer writes into it.
        /// </summary>
        static internal void Load(IntPtr hwnd)
        {
            if (hasgoneonce) return; //no multiload
            hasgoneonce = true;
            loaded = true;

            DisplayBox.Start();
            ThreadedUpdate.Start(hwnd);
            DisplayBox.AddText("JalviLia v." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        /// <summary>
        /// Stops the timer and worker before the display box, then releases the preload lock. It is
        /// called on login, on Shutdown, and from the timer when no entry needed the user.
        /// </summary>
        static internal void Unload()
        {
            if (!loaded) return;
            loaded = false;

            ThreadedUpdate.Stop();
            DisplayBox.Stop();

            ContinueVVSBootstrap();
        }

        /// <summary>
        /// Compares the simple name of every assembly loaded in the current AppDomain. The updater
        /// uses the result to decide whether to run its dedicated first pass.
        /// </summary>
        internal static bool IsVVSRunningNow()
        {
            foreach (Assembly at in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName n = at.GetName();
                if (n.Name == "VirindiViewService")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counterpart of the increment in Startup, looked up the same way. The bootstrap call is
        /// made only when an assembly with that name is already loaded.
        /// </summary>
        private static void ContinueVVSBootstrap()
        {
            //If we were delaying the loading, continue it
            Type coretype = CoreManager.Current.GetType();
            MethodInfo miDecrementAssemblyPreloadLockCounter = null;
            try
            {
                miDecrementAssemblyPreloadLockCounter = coretype.GetMethod("DecrementAssemblyPreloadLockCounter", new Type[0]);
            }
            catch { }
            if (miDecrementAssemblyPreloadLockCounter != null)
            {
                Debug.Print("VAUF: Decrementing preload lock counter.");
                miDecrementAssemblyPreloadLockCounter.Invoke(CoreManager.Current, null);
            }

            foreach (Assembly at in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName n = at.GetName();
                if (n.Name == "VirindiViewServiceBootstrap")
                {
                    ContinueVVSBootstrapCurtain();
                    return;
                }
            }
        }

        /// <summary>
        /// The bootstrap type is referenced only inside this method, so the caller can check that
        /// its assembly is loaded before this code is reached.
        /// </summary>
        private static void ContinueVVSBootstrapCurtain()
        {
            VirindiViewServiceBootstrap.VirindiViewService_COMClass_Bootstrap.ContinueChainload();
        }

        /// <summary>
        /// Unsubscribing first means no later message can start or stop the pass during teardown. A
        /// new delegate over the same method compares equal, so -= removes the subscription made in
        /// Startup.
        /// </summary>
        protected override void Shutdown()
        {
            try
            {
                ServerDispatch -= new EventHandler<NetworkMessageEventArgs>(FilterCore_ServerDispatch);

                Unload();

                MyHost = null;
            }
            catch (Exception ex) { HandleException(ex); }
        }
    }
}
