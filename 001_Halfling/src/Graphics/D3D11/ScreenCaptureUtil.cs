/*
 * Copies the client area of a WinForms window into a managed Bitmap through GDI. CaptureWindow
 * takes the whole window's device context and blits the client region into an offscreen compatible
 * bitmap. It then releases every native handle it acquired before returning. The nested classes
 * only declare the P/Invoke entry points it calls.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Halfling.Geometry;
using Point = System.Drawing.Point;

namespace Halfling.Graphics.D3D11 {
    public static class ScreenCaptureUtil {
        public static Bitmap CaptureWindow(Form form) {
            IntRect formRect      = (IntRect) form.ClientRectangle;
            // The window DC's origin is the window's outer top-left corner, including border and
            // title bar, so the client origin minus the window location is the offset to copy
            // from; e.g. a client at (108,131) in a window at (100,100) gives (8,31).
            formRect.Location     = (IntVector2) form.PointToScreen(Point.Empty) - (IntVector2) form.Location;
            IntPtr hdcSrc         = User32.GetWindowDC(form.Handle);
            IntPtr hdcDest        = GDI32.CreateCompatibleDC(hdcSrc);
            IntPtr bitmap         = GDI32.CreateCompatibleBitmap(hdcSrc, formRect.Width, formRect.Height);
            // The bitmap must be selected into the memory DC for BitBlt to draw into it, and the
            // previous object is kept so it can be put back.
            IntPtr bitmapOld         = GDI32.SelectObject(hdcDest, bitmap);
            GDI32.BitBlt(hdcDest, 0, 0, formRect.Width, formRect.Height, hdcSrc, formRect.X, formRect.Y, GDI32.SRCCOPY);
            // Restoring the original object deselects the bitmap, so the memory DC can be deleted
            // and the bitmap converted and freed.
            GDI32.SelectObject(hdcDest, bitmapOld);
            GDI32.DeleteDC(hdcDest);
            User32.ReleaseDC(form.Handle, hdcSrc);
            // The managed Bitmap does not take ownership of the GDI handle, so the native bitmap
            // is deleted right after conversion.
            Bitmap result = Bitmap.FromHbitmap(bitmap);
            GDI32.DeleteObject(bitmap);
            return result;
        }

        private class GDI32 {
            /// <summary>
            /// Raster operation that copies source pixels directly to the destination.
            /// </summary>
            public const Int32 SRCCOPY = 0x00CC0020;

            [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
            public static extern Boolean BitBlt(IntPtr hObject, Int32 nXDest, Int32 nYDest, Int32 nWidth, Int32 nHeight, IntPtr hObjectSource, Int32 nXSrc, Int32 nYSrc, Int32 dwRop);

            [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleBitmap")]
            public static extern IntPtr CreateCompatibleBitmap(IntPtr hDC, Int32 nWidth, Int32 nHeight);

            [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
            public static extern IntPtr CreateCompatibleDC(IntPtr hDC);

            [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
            public static extern Boolean DeleteDC(IntPtr hDC);

            [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
            public static extern Boolean DeleteObject(IntPtr hObject);

            [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
            public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        }

        private class User32 {
            [DllImport("user32.dll", EntryPoint = "GetWindowDC")]
            public static extern IntPtr GetWindowDC(IntPtr hWnd);

            [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
            public static extern IntPtr ReleaseDC(IntPtr hWnd, IntPtr hDC);
        }
    }
}
