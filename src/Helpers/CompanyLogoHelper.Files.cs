using System;
using System.IO;

namespace BRIREREL.Helpers
{
    public static partial class CompanyLogoHelper
    {
        private static readonly string LogoFileName = "company_logo.png";

        /// <summary>Full path to the cached logo PNG under the roaming AppData
        /// BRIREREL folder (creates the directory on read if missing).</summary>
        public static string LogoFilePath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string folder = Path.Combine(appData, "BRIREREL");
                // CreateDirectory does nothing when the folder exists. Every read of this
                // property, including the read in LogoExists, ensures the folder is there.
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, LogoFileName);
            }
        }

        /// <summary>Save the logo from a base64 data-URI
        /// (e.g. "data:image/png;base64,iVBOR...") or a bare base64 string.</summary>
        public static bool SaveLogoFromBase64(string base64DataUri)
        {
            if (string.IsNullOrEmpty(base64DataUri)) return false;

            try
            {
                string dataString = base64DataUri;

                // The prefix match ignores case. Everything after the first comma is the payload.
                if (base64DataUri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    int commaIndex = base64DataUri.IndexOf(',');
                    // A "data:" string with no comma is passed whole to the decoder, which throws,
                    // so the method returns false.
                    if (commaIndex > 0)
                    {
                        dataString = base64DataUri.Substring(commaIndex + 1);
                    }
                }

                // Malformed base64 throws before the write, leaving any existing logo untouched.
                // The decoded bytes are written as they are, without checking the image format.
                byte[] imageBytes = Convert.FromBase64String(dataString);
                File.WriteAllBytes(LogoFilePath, imageBytes);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Best-effort delete of the cached logo file; swallows all
        /// exceptions.</summary>
        public static void DeleteLogo()
        {
            try
            {
                string logoPath = LogoFilePath;
                if (File.Exists(logoPath))
                {
                    File.Delete(logoPath);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
