using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace BRIREREL.Helpers
{
    /// <summary>
    /// The company logo lives at %APPDATA%\BRIREREL\company_logo.png. It is saved
    /// from a base64 data-URI, loaded for display and can be deleted.
    /// </summary>
    public static partial class CompanyLogoHelper
    {
        /// <summary>True when a cached logo file exists at <see cref="LogoFilePath"/>.</summary>
        public static bool LogoExists()
        {
            return File.Exists(LogoFilePath);
        }

        /// <summary>Decode the cached logo into a frozen <see cref="BitmapImage"/>,
        /// decoded at a height of 80 px; returns null when the file is missing or
        /// when decoding throws.</summary>
        public static BitmapImage LoadLogo()
        {
            try
            {
                string logoPath = LogoFilePath;
                if (!File.Exists(logoPath))
                {
                    return null;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit and then releases it. The file stays
                // free for DeleteLogo or a later save.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // The same address is loaded again after a new logo is saved over it, so WPF's
                // image cache is bypassed.
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.UriSource = new Uri(logoPath, UriKind.Absolute);
                // Only the height is set, so the width is scaled to keep the aspect ratio.
                bitmap.DecodePixelHeight = 80;
                bitmap.EndInit();
                // Freezing makes the image usable from threads other than the one that created it.
                bitmap.Freeze();

                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
