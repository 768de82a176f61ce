/*
 * Shows a semi-transparent HUD panel in the game window that lists colored text messages above a
 * single button, where a click on the button unloads the filter through FilterCore. Start creates
 * the HUD from the host render service and hooks window messages and device loss, and Stop undoes
 * both. Every change of text or Done state calls Draw, which repaints the whole panel, and Draw
 * only runs while a HUD exists. While visible, the panel consumes three kinds of mouse messages
 * wherever they land on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using System.Windows.Forms;
using Decal.Interop.Render;
using System.Runtime.InteropServices;
using Decal.Interop.Core;

namespace JalviLia {
    static class DisplayBox {

        static RenderService render = null;
        static HUDView hud = null;
        static tagRECT hudregion;
        static tagRECT drawregion;
        static Rectangle CancelButtonRect = new Rectangle();
        static bool started = false;

        /// <summary>
        /// Kept even before Start, so a value set early is applied to the HUD when it is created.
        /// </summary>
        static bool ivisible = true;

        public static bool Visible {
            set {
                if (value != ivisible) {
                    ivisible = value;
                    if (null != hud)
                        hud.Enabled = value;
                }
            }
        }

        static bool idone = false;
        /// <summary>
        /// Switching this value redraws the panel so the button label flips between Cancel and
        /// Close.
        /// </summary>
        public static bool Done {
            get { return idone; }
            set {
                if (value != idone) {
                    idone = value;
                    if (null != hud)
                        Draw();
                }
            }
        }

        public static void Start() {
            // The started flag makes repeated Start or Stop calls no-ops, so events are never
            // hooked twice.
            if (started)
                return;
            started = true;

            render = FilterCore.MyHost.Render;
            // The screen rectangle 20,20 to 420,180 gives a 400 by 160 panel, and drawregion is
            // the same size at origin 0,0 because HUD drawing uses local coordinates.
            hudregion = getTR(20, 20, 420, 180);
            drawregion = getTR(0, 0, TRWidth(hudregion), TRHeight(hudregion));
            hud = render.CreateHUD(ref hudregion);
            Draw();
            hud.Enabled = ivisible;

            CoreManager.Current.WindowMessage += new EventHandler<WindowMessageEventArgs>(Current_WindowMessage);
            render.DeviceLost += render_DeviceLost;
        }

        public static void Stop() {
            if (!started)
                return;
            started = false;

            CoreManager.Current.WindowMessage -= new EventHandler<WindowMessageEventArgs>(Current_WindowMessage);
            render.DeviceLost -= render_DeviceLost;
            render.RemoveHUD(hud);
            // Clearing hud stops AddText and Done from drawing into a removed HUD.
            hud = null;
        }

        private static void Current_WindowMessage(object sender, WindowMessageEventArgs e) {
            try {
                if (!ivisible)
                    return;
                switch (e.Msg) {
                    case 0x0201:
                        // The low 16 bits of LParam hold x and the high 16 bits hold y, in game
                        // window coordinates.
                        int x = (e.LParam & 0xFFFF);
                        int y = (int)((uint)e.LParam >> 16);
                        // Subtracting the HUD origin converts to the same local space in which
                        // Draw placed CancelButtonRect.
                        Point p = new Point(x - hudregion.left, y - hudregion.top);
                        if (CancelButtonRect.Contains(p)) {
                            FilterCore.Unload();
                        }
                        // The message is eaten whether or not the click hit the button.
                        e.Eat = true;
                        break;
                    case 0x0202:
                        e.Eat = true;
                        break;
                    case 0x0200:
                        e.Eat = true;
                        break;
                }
            } catch (Exception ex) { FilterCore.HandleException(ex); }
        }

        /// <summary>
        /// The lost device takes the HUD's contents with it, so the HUD is released, created again
        /// and fully redrawn.
        /// </summary>
        private static void render_DeviceLost() {
            try {
                if (null != hud) {
                    render.RemoveHUD(hud);
                    Marshal.ReleaseComObject(hud);
                }
                hud = render.CreateHUD(ref hudregion);
                Draw();
                hud.Enabled = ivisible;
            } catch (Exception ex) { FilterCore.HandleException(ex); }
        }

        private static List<stringcolor> text = new List<stringcolor>();

        public static void AddText(string s, Color c) {
            AddText(new stringcolor(s, c));
        }
        public static void AddText(stringcolor sc) {
            // New entries go to the front, and Draw stacks entries from the bottom up, so the
            // newest message appears at the bottom.
            text.Insert(0, sc);
            if (null != hud)
                Draw();
        }

        private static void Draw() {
            hud.BeginRender(true);
            hud.Fill(ref drawregion, Color.FromArgb(180, 0, 0, 0).ToArgb());

            // The eight tiles form a 5-pixel frame: two vertical edges, two horizontal edges and
            // four corner squares.
            tagRECT r = getTR(0, 5, 5, drawregion.bottom - 5);
            hud.TilePortalImage(0x6062013, ref r);
            r = getTR(drawregion.right - 5, 5, drawregion.right, drawregion.bottom - 5);
            hud.TilePortalImage(0x6062013, ref r);
            r = getTR(5, 0, drawregion.right - 5, 5);
            hud.TilePortalImage(0x6062012, ref r);
            r = getTR(5, drawregion.bottom - 5, drawregion.right - 5, drawregion.bottom);
            hud.TilePortalImage(0x6062012, ref r);
            r = getTR(0, 0, 5, 5);
            hud.TilePortalImage(0x6062011, ref r);
            r = getTR(drawregion.right - 5, 0, drawregion.right, 5);
            hud.TilePortalImage(0x6062011, ref r);
            r = getTR(0, drawregion.bottom - 5, 5, drawregion.bottom);
            hud.TilePortalImage(0x6062011, ref r);
            r = getTR(drawregion.right - 5, drawregion.bottom - 5, drawregion.right, drawregion.bottom);
            hud.TilePortalImage(0x6062011, ref r);

            // For the 400 by 160 panel this gives a 388 by 122 text area, with the bottom 32
            // pixels left for the button.
            tagRECT textr = getTR(6, 6, drawregion.right - 6, drawregion.bottom - 32);
            // Here this is 332,131 with size 60 by 23, stored so that Current_WindowMessage can
            // hit-test clicks against it.
            CancelButtonRect = new Rectangle(drawregion.right - 68, drawregion.bottom - 29, 60, 23);

            Bitmap textimage = new Bitmap(TRWidth(textr), TRHeight(textr));
            using (Graphics gfx = Graphics.FromImage(textimage)) {
                gfx.Clear(Color.Transparent);

                int pos = 0;
                // curh is the bottom edge of the next entry. It starts at 122, and after an entry
                // measured at 26 pixels high it drops to 96.
                int curh = TRHeight(textr);

                using (Font fnt = new Font("Terminal", 8f)) {
                    while (true) {
                        // Drawing stops once the entries used so far fill the area; an entry that
                        // only partly fits is cut off at the top.
                        if (pos >= text.Count || curh < 0)
                            break;
                        // Measuring with the area width wraps long entries onto more lines, and
                        // the returned height reflects that.
                        SizeF newsize = gfx.MeasureString(text[pos], fnt, TRWidth(textr));
                        using (SolidBrush br = new SolidBrush(text[pos].C)) {
                            gfx.DrawString(text[pos], fnt, br, new RectangleF(0, curh - newsize.Height, TRWidth(textr), newsize.Height));
                        }
                        ++pos;
                        curh -= (int)newsize.Height;
                    }
                }
            }
            W_DrawImage(hud, textimage, textr);
            textimage.Dispose();

            //Draw cancel button
            r = getTR(CancelButtonRect.Left, CancelButtonRect.Top, CancelButtonRect.Right, CancelButtonRect.Bottom);
            hud.Fill(ref r, Color.Gray.ToArgb());
            // Filling gray and then black with a 1-pixel inset leaves a 1-pixel gray border, and
            // the label is written in the inner rectangle.
            r = getTR(CancelButtonRect.Left + 1, CancelButtonRect.Top + 1, CancelButtonRect.Right - 1, CancelButtonRect.Bottom - 1);
            hud.Fill(ref r, Color.Black.ToArgb());

            hud.BeginText("Arial", 16, 0, false);
            if (!Done)
                hud.WriteText(ref r, Color.White.ToArgb(), 5, "Cancel");
            else
                hud.WriteText(ref r, Color.White.ToArgb(), 5, "Close");
            hud.EndText();

            hud.EndRender();
        }

        private static tagRECT getTR(int left, int top, int right, int bottom) {
            tagRECT ret = new tagRECT();
            ret.left = left;
            ret.top = top;
            ret.right = right;
            ret.bottom = bottom;
            return ret;
        }

        static int TRWidth(tagRECT a) {
            return a.right - a.left;
        }
        static int TRHeight(tagRECT a) {
            return a.bottom - a.top;
        }

        /// <summary>
        /// Uses Color.Cyan as the default key argument.
        /// </summary>
        static void W_DrawImage(IRenderTarget h, Image image, tagRECT destinationRegion) {
            W_DrawImage(h, image, destinationRegion, Color.Cyan);
        }

        static void W_DrawImage(IRenderTarget h, Image image, tagRECT destinationRegion, Color key) {
            if (null == image) { return; }

            MemoryStream memStream = new MemoryStream();
            // The bitmap is encoded as BMP in memory so that its bytes can be handed to the HUD
            // through a native buffer.
            image.Save(memStream, System.Drawing.Imaging.ImageFormat.Bmp);
            byte[] img = memStream.GetBuffer();

            IntPtr buff = IntPtr.Zero;

            int imageSize = img.Length;
            buff = Marshal.AllocCoTaskMem(imageSize);
            try {
                Marshal.Copy(img, 0, buff, imageSize);
                if (buff != IntPtr.Zero) {
                    // The HUD receives the buffer address as a 32-bit integer, together with its
                    // byte size and the key color as ARGB.
                    h.DrawImage(buff.ToInt32(), imageSize, ref destinationRegion, key.ToArgb());
                }
            } finally {
                // The finally block frees the native buffer and the stream even if DrawImage
                // throws.
                Marshal.FreeCoTaskMem(buff);
                memStream.Dispose();
            }
        }
    }
}
