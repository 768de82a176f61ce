// Stand-in for Decal's Decal.Adapter namespace: the members that JalviLia and stubs/DecalHost call, and no more.
using System;
using Decal.Adapter.Wrappers;

namespace Decal.Adapter
{
    public class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name) { }
    }

    public abstract class FilterBase
    {
        protected NetServiceHost Host { get; private set; }
        protected event EventHandler<NetworkMessageEventArgs> ServerDispatch;
        protected abstract void Startup();
        protected abstract void Shutdown();

        public void Start(NetServiceHost host)
        {
            Host = host;
            Startup();
        }

        public void Dispatch(int type)
        {
            if (ServerDispatch != null)
                ServerDispatch(this, new NetworkMessageEventArgs(type));
        }

        public void Stop()
        {
            Shutdown();
        }
    }

    public class CoreManager
    {
        public static CoreManager Current { get; } = new CoreManager();

        int preloadlockcounter;

        public event EventHandler<WindowMessageEventArgs> WindowMessage;

        public void IncrementAssemblyPreloadLockCounter()
        {
            Console.WriteLine("Preload lock counter: " + ++preloadlockcounter);
        }

        public void DecrementAssemblyPreloadLockCounter()
        {
            Console.WriteLine("Preload lock counter: " + --preloadlockcounter);
        }

        //Returns true when a handler ate the message.
        public bool SendWindowMessage(int msg, int lparam)
        {
            WindowMessageEventArgs e = new WindowMessageEventArgs(msg, lparam);
            if (WindowMessage != null)
                WindowMessage(this, e);
            return e.Eat;
        }
    }

    public class Message
    {
        public Message(int type) { Type = type; }
        public int Type { get; private set; }
    }

    public class NetworkMessageEventArgs : EventArgs
    {
        public NetworkMessageEventArgs(int type) { Message = new Message(type); }
        public Message Message { get; private set; }
    }

    public class WindowMessageEventArgs : EventArgs
    {
        public WindowMessageEventArgs(int msg, int lparam) { Msg = msg; LParam = lparam; }
        public int Msg { get; private set; }
        public int LParam { get; private set; }
        public bool Eat { get; set; }
    }
}
