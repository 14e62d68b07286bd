/*
 * Reads a bitmap from the Windows clipboard through Win32 calls and returns it as a System.Drawing
 * Bitmap in 32bpp ARGB form. GetImageFromClipboard first checks for the bitmap format and then
 * opens the clipboard. It copies the clipboard-owned handle, wraps the copy in a Bitmap and
 * deletes the copy. The Bitmap then goes to ConvertToAlphaFormat, which may swap it for a redrawn
 * 32bpp ARGB image. Failures give null rather than an exception.
 */
using System;
using System.Linq;
using System.Drawing.Imaging;
using System.Drawing;
using System.Runtime.InteropServices;
using static System.Net.Mime.MediaTypeNames;



namespace LLMAccess.PDFUtil
{
    internal class ImageClipboard
    {
        // Windows API constants
        const uint CF_BITMAP = 2;
        const uint GMEM_MOVEABLE = 0x0002;
        const uint GMEM_DDESHARE = 0x2000;

        // Windows API functions
        [DllImport("user32.dll")]
        static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll")]
        static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        static extern bool EmptyClipboard();

        [DllImport("user32.dll")]
        static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("user32.dll")]
        static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("user32.dll")]
        static extern bool IsClipboardFormatAvailable(uint format);

        [DllImport("user32.dll")]
        static extern IntPtr CopyImage(IntPtr hImage, uint uType, int cxDesired, int cyDesired, uint fuFlags);

        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Returns null when no bitmap is on the clipboard, the clipboard cannot be opened, or no
        /// handle comes back. Exceptions are written to the console, and whatever result holds at
        /// that point is returned. The caller owns and must dispose the returned Bitmap.
        /// </summary>
        public static Bitmap GetImageFromClipboard()
        {

            // This check runs before the clipboard is opened, so this early return needs no
            // CloseClipboard.
            if (!IsClipboardFormatAvailable(CF_BITMAP))
                return null;

            Bitmap result = null;
            IntPtr hBitmap = IntPtr.Zero;

            try
            {
                if (!OpenClipboard(IntPtr.Zero))
                    return null;

                // Get bitmap handle from clipboard
                hBitmap = GetClipboardData(CF_BITMAP);
                if (hBitmap == IntPtr.Zero)
                    return null;

                // Create a copy of the bitmap
                IntPtr hBitmapCopy = CopyImage(hBitmap, 0, 0, 0, 0x00000004);
                if (hBitmapCopy != IntPtr.Zero)
                {
                    // Convert HBITMAP to System.Drawing.Bitmap
                    result = Bitmap.FromHbitmap(hBitmapCopy);

                    // Normalizing gives callers a single pixel format. FromHbitmap has already
                    // built a separate GDI+ image, so deleting the copied handle afterwards leaves
                    // result intact.
                    ConvertToAlphaFormat(ref result);

                    // Clean up the copy
                    DeleteObject(hBitmapCopy);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving image from clipboard: {ex.Message}");
            }
            finally
            {
                // Runs on every exit from the try block, including the early returns, so the
                // clipboard is released for other applications.
                CloseClipboard();
            }

            return result;
        }

        // Convert image to 32bpp ARGB format
        private static void ConvertToAlphaFormat(ref Bitmap bitmap)
        {

            // An image already in 32bpp ARGB or premultiplied ARGB is left as is, and the caller's
            // variable keeps the same object.
            if (bitmap.PixelFormat == PixelFormat.Format32bppArgb ||
                bitmap.PixelFormat == PixelFormat.Format32bppPArgb)
                return;

            try
            {
                Bitmap newBitmap = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);

                using (Graphics g = Graphics.FromImage(newBitmap))
                {
                    // The explicit destination rectangle draws the source at exactly Width by
                    // Height pixels rather than at a size derived from its resolution.
                    g.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                }

                // The reference is swapped before the old image is disposed, so the caller's
                // variable never points at a disposed Bitmap.
                Bitmap oldBitmap = bitmap;
                bitmap = newBitmap;
                oldBitmap.Dispose();
            }
            catch
            {
                // If conversion fails, keep the original bitmap
            }
        }
    }
}
