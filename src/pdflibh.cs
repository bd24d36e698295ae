/*
 * Wraps a native library through P/Invoke to load a PDF from bytes and render its pages into
 * SkiaSharp bitmaps. LoadFromRaw must run first, since GetPageNum and GetImage pass the stored
 * native handle on each call.
 */
using System;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace PdfOfficeConvert
{
    public class PdfLibH
    {
        /// <summary>
        /// Mirrors the native image record field by field in sequential order: pixel width, height,
        /// bytes per row and a pointer to the pixels.
        /// </summary>
        public struct PdfImageH
        {
            public int width;
            public int height;
            public int linesize;
            public IntPtr data;
        }
        const string DllName = "PdfLibH";

        /// <summary>
        /// The directory string is passed as a null-terminated ANSI string.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void PDFHSetPopplerDataDir([MarshalAs(UnmanagedType.LPStr)] string dir);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PDFHLoadFromRaw(out IntPtr handle, byte[] data, int len);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PDFHGetPageNum(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PDFHFree(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PDFHFreePdfImage(IntPtr handle);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PDFHGetImage(IntPtr handle, int pageindex, out IntPtr image, int dpi);

        public static void SetPopplerDataDir(string dir)
        {
            PDFHSetPopplerDataDir(dir);
        }

        IntPtr m_hHandle = IntPtr.Zero;
        public void LoadFromRaw(byte[] data, int len)
        {
            PDFHLoadFromRaw(out m_hHandle, data, len);
            // A zero handle from the native loader is turned into an exception.
            if (m_hHandle == IntPtr.Zero)
            {
                throw new Exception("Failed to load PDF.");
            }
        }

        public int GetPageNum()
        {
            return PDFHGetPageNum(m_hHandle);
        }

        public SKBitmap GetImage(int pageindex, int dpi = 200)
        {
            IntPtr imgptr;
            PDFHGetImage(m_hHandle, pageindex, out imgptr, dpi);
            var image = Marshal.PtrToStructure<PdfImageH>(imgptr);
            using SKBitmap bmp = new SKBitmap();
            // The pixels stay in native memory, read as premultiplied BGRA with linesize bytes per
            // row; Copy makes a bitmap with its own pixels before the native image is freed, so
            // these steps must stay in this order.
            bmp.InstallPixels(new SKImageInfo(image.width, image.height, SKColorType.Bgra8888, SKAlphaType.Premul), image.data, image.linesize);
            var copy = bmp.Copy();
            PDFHFreePdfImage(imgptr);
            return copy;
        }
    }
}
