// Stand-in for Decal's part in starting the filter: it creates the host and FilterCore, starts the filter as Decal does,
// runs a Windows Forms message loop and delivers the commands read from standard input on that loop's thread.
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Interop.Render;
using JalviLia;
using Microsoft.Win32;

namespace DecalHost
{
    static class Program
    {
        static Form game;
        static RenderService render = new RenderService();
        static FilterCore filter = new FilterCore();

        [STAThread]
        static void Main(string[] args)
        {
            //The bundle installer writes the update list's URL into the filter's key.
            if (args.Length > 0)
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Decal\\NetworkFilters\\{108ED493-48AD-42A6-AADC-EF773E4F185A}"))
                {
                    k.SetValue("UpdateListURL", args[0]);
                }
            }
            Assembly.Load("VirindiViewServiceBootstrap");

            game = new Form();
            filter.Start(new NetServiceHost(game.Handle, render));

            Thread reader = new Thread(ReadCommands);
            reader.IsBackground = true;
            reader.Start();
            Application.Run();
        }

        static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] c = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                game.Invoke(new Action(() => Run(c)));
            }
            game.Invoke(new Action(() => filter.Stop()));
            Environment.Exit(0);
        }

        static void Run(string[] c)
        {
            if (c.Length == 2 && c[0] == "msg")
                filter.Dispatch(Convert.ToInt32(c[1], 16));
            else if (c.Length == 3 && c[0] == "click")
            {
                int lparam = int.Parse(c[2]) << 16 | int.Parse(c[1]);
                bool eaten = CoreManager.Current.SendWindowMessage(0x0201, lparam);
                eaten &= CoreManager.Current.SendWindowMessage(0x0202, lparam);
                Console.WriteLine(eaten ? "Click eaten" : "Click passed to the game");
            }
            else if (c.Length == 1 && c[0] == "lost")
                render.LoseDevice();
        }
    }
}
