/*
 * Extension helpers for controls, dates and colours: pausing a control's repainting through a
 * Win32 message, finding month boundaries and the first Sunday, choosing black or white text by
 * weighted brightness, and writing colours as ARGB hex.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace YearlyTimerSetup
{
    public static class Extensions
    {
        private const int WM_SETREDRAW = 11;

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int wMsg, bool wParam, int lParam);

        public static void SuspendDrawing(this Control control)
        {
            // Drawing stays off until ResumeDrawing is called on the same control, so the two
            // calls must be paired.
            SendMessage(control.Handle, WM_SETREDRAW, false, 0);
        }

        public static void ResumeDrawing(this Control control)
        {
            SendMessage(control.Handle, WM_SETREDRAW, true, 0);
            control.Refresh();
        }
        
        public static DateTime FirstDayOfMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1);
        }
        
        public static DateTime LastDayOfMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
        }
        
        public static DateTime FirstSundayThisMonth(this DateTime date)
        {
            DateTime firstDayOfMonth = new DateTime(date.Year, date.Month, 1);
            // DayOfWeek counts Sunday as 0, so a month starting on Wednesday (3) gives (7-3)%7 = 4
            // and returns the 5th, while a 1st that is already Sunday gives (7-0)%7 = 0.
            return firstDayOfMonth.AddDays((7 - (int)firstDayOfMonth.DayOfWeek) % 7);
        }
        
        public static int PerceivedBrightness(this Color c) {
            // Weighted root of the squared channels, from 0 to 255: pure red gives
            // sqrt(255²×0.299), about 139, and pure blue about 86.
            return (int)Math.Sqrt(
            c.R * c.R * .299 +
            c.G * c.G * .587 +
            c.B * c.B * .114);
        }
        
        public static Color AdjustedForeColour(this Color c)
        {
            // Above 130 the background counts as light and gets black text, so red (139) gets
            // black and blue (86) gets white.
            return PerceivedBrightness(c) > 130 ? Color.Black : Color.White;
        }
        
        public static Brush AdjustedBrush(this Color c)
        {
            return PerceivedBrightness(c) > 130 ? Brushes.Black : Brushes.White;
        }
        
        public static string ToHex(this Color color)
        {
            // Each byte is zero-padded to two uppercase hex digits with alpha first, so opaque red
            // becomes #FFFF0000, the form EventGroup parses back.
            return string.Format("#{0}{1}{2}{3}",
                color.A.ToString("X").Length == 1 ? string.Format("0{0}",color.A.ToString("X")) : color.A.ToString("X"),
                color.R.ToString("X").Length == 1 ? string.Format("0{0}",color.R.ToString("X")) : color.R.ToString("X"), 
                color.G.ToString("X").Length == 1 ? string.Format("0{0}",color.G.ToString("X")) : color.G.ToString("X"),
                color.B.ToString("X").Length == 1 ? string.Format("0{0}",color.B.ToString("X")) : color.B.ToString("X"));
        }
    }
}
