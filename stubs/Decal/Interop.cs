// Stand-in for Decal's Decal.Interop.Core and Decal.Interop.Render namespaces. Nothing is drawn: the render
// service and its HUDs print what they are asked. The image pointer handed to DrawImage is never read.
using System;

namespace Decal.Interop.Core
{
    public struct tagRECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;

        public override string ToString()
        {
            return "(" + left + "," + top + ")-(" + right + "," + bottom + ")";
        }
    }
}

namespace Decal.Interop.Render
{
    using Decal.Interop.Core;

    public delegate void DeviceLostHandler();

    public class RenderService
    {
        public event DeviceLostHandler DeviceLost;

        public HUDView CreateHUD(ref tagRECT region)
        {
            Console.WriteLine("HUD created at " + region);
            return new HUDView(region);
        }

        public void RemoveHUD(HUDView hud)
        {
            Console.WriteLine("HUD removed from " + hud.Region);
        }

        public void LoseDevice()
        {
            if (DeviceLost != null)
                DeviceLost();
        }
    }

    public interface IRenderTarget
    {
        void BeginRender(bool clear);
        void Fill(ref tagRECT region, int color);
        void TilePortalImage(int portalfile, ref tagRECT region);
        void BeginText(string font, int height, int weight, bool italic);
        void WriteText(ref tagRECT region, int color, int format, string text);
        void EndText();
        void EndRender();
        void DrawImage(int image, int size, ref tagRECT region, int colorkey);
    }

    public class HUDView : IRenderTarget
    {
        public HUDView(tagRECT region) { Region = region; }
        public tagRECT Region { get; private set; }
        public bool Enabled { get; set; }

        public void BeginRender(bool clear) { }
        public void Fill(ref tagRECT region, int color) { }
        public void TilePortalImage(int portalfile, ref tagRECT region) { }
        public void BeginText(string font, int height, int weight, bool italic) { }

        public void WriteText(ref tagRECT region, int color, int format, string text)
        {
            Console.WriteLine("HUD text at " + region + ": " + text);
        }

        public void EndText() { }
        public void EndRender() { }
        public void DrawImage(int image, int size, ref tagRECT region, int colorkey) { }
    }
}
