// Stand-in for Decal's Decal.Adapter.Wrappers namespace: the host a filter is handed.
using System;
using Decal.Interop.Render;

namespace Decal.Adapter.Wrappers
{
    public class NetServiceHost
    {
        public NetServiceHost(IntPtr hwnd, RenderService render)
        {
            Decal = new DecalWrapper(hwnd);
            Render = render;
        }

        public DecalWrapper Decal { get; private set; }
        public RenderService Render { get; private set; }
    }

    public class DecalWrapper
    {
        public DecalWrapper(IntPtr hwnd) { Hwnd = hwnd; }
        public IntPtr Hwnd { get; private set; }
    }
}
