/*
 * Sizes and places a window for a layout of fixed width, and gives the page zoom that makes the
 * layout fit a screen that is too small for it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelleMex.Manager
{
    internal static class WindowSize
    {
        /// <summary>
        /// Sets the client area to width x height at scale times the returned zoom, its height
        /// capped to the room, and centres the window in the working area of screen (the form's
        /// own when null), or with keepPlace only pulls it back inside. scale 0 takes the form's
        /// DPI over 96. The zoom is 1 when width x minHeight (height when 0) fits, else the
        /// largest that makes it fit.
        /// </summary>
        internal static double Fit(System.Windows.Forms.Form form, int width, int height, Screen screen = null, double scale = 0,
            int minHeight = 0, bool keepPlace = false)
        {
            if (scale <= 0)
                using (Graphics g = form.CreateGraphics()) scale = g.DpiX / 96.0;
            Rectangle room = (screen ?? Screen.FromControl(form)).WorkingArea;
            Size frame = form.Size - form.ClientSize;
            int roomHeight = room.Height - frame.Height;
            double zoom = Math.Min(1, Math.Min((room.Width - frame.Width) / (width * scale),
                roomHeight / ((minHeight > 0 ? minHeight : height) * scale)));
            form.ClientSize = new Size((int)Math.Round(width * scale * zoom),
                Math.Min((int)Math.Round(height * scale * zoom), roomHeight));
            form.Location = keepPlace
                ? new Point(Math.Max(room.Left, Math.Min(form.Left, room.Right - form.Width)),
                    Math.Max(room.Top, Math.Min(form.Top, room.Bottom - form.Height)))
                : new Point(room.Left + (room.Width - form.Width) / 2, room.Top + (room.Height - form.Height) / 2);
            return zoom;
        }
    }
}
