using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BRIREREL.Helpers
{
    public static class ShowroomTone
    {
        /// <summary>
        /// <see cref="ShowroomPreviewTone.Colour"/> returns the source untouched and
        /// nothing is allocated. The other two pass through greyscale; threshold then
        /// snaps it to pure black or pure white. Thresholding uses a hard 50% cut-off
        /// because tool-bar and bartop carvings read better as crisp pattern blocks than
        /// as dithered halftone - which is also what the customer sees laser-cut.
        /// </summary>
        public static BitmapSource Apply(BitmapSource source, ShowroomPreviewTone tone)
        {
            if (tone == ShowroomPreviewTone.Colour)
                return source;
            // In Gray8 each pixel is one byte, which is why the stride below is simply w.
            FormatConvertedBitmap grey = new(source, PixelFormats.Gray8, null, 0);
            if (tone == ShowroomPreviewTone.Greyscale)
            {
                grey.Freeze();
                return grey;
            }
            int w = grey.PixelWidth, h = grey.PixelHeight;
            byte[] pixels = new byte[w * h];
            grey.CopyPixels(pixels, w, 0);
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = pixels[i] >= 128 ? (byte)255 : (byte)0;
            // The source DPI is kept, so the black-and-white picture lays out at the same size as
            // the colour one.
            BitmapSource bw = BitmapSource.Create(w, h, source.DpiX, source.DpiY,
                PixelFormats.Gray8, null, pixels, w);
            bw.Freeze();
            return bw;
        }
    }
}
