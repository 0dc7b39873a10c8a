/*
 * Holds the image currently on screen together with the stream it was decoded from and its format,
 * size and EXIF details; Dispose releases the image and then the stream.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace LiteView {
    /// <summary>현재 표시 중인 이미지.</summary>
    internal class LoadedImage : IDisposable {
        public Image Image;
        public MemoryStream Stream;           // 원본 바이트에 Image가 물린다 — 닫히면 안 된다
        public bool Animated, HasAlpha;
        public string FormatName = "";
        public long FileSize;
        public PropertyItem[] Props;          // EXIF

        /// <summary>
        /// The copy takes the new bitmap and shares Props, but not Stream or Animated, so disposing
        /// it never closes the original's stream.
        /// </summary>
        public LoadedImage Derive(Bitmap bmp) {
            return new LoadedImage { Image = bmp, HasAlpha = HasAlpha, FormatName = FormatName, FileSize = FileSize, Props = Props };
        }

        public void Dispose() {
            if (Image != null) { Image.Dispose(); Image = null; }
            if (Stream != null) { Stream.Dispose(); Stream = null; }
        }
    }
}
