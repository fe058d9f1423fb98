/*
 * Lists the printers installed on this machine as Printer records, giving each a stable key made
 * by hashing its normalised name with SHA-256.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Text;
using BRIREREL.Models;

namespace BRIREREL.Services;

public static class PrinterScanner
{
    public static List<Printer> GetInstalledPrinters()
    {
        var list = new List<Printer>();

        foreach (string name in PrinterSettings.InstalledPrinters)
        {
            PrinterSettings ps = new PrinterSettings { PrinterName = name };
            string printerName = ps.PrinterName;

            // Trimming and lowercasing first means "Office Laser " and "office laser" get the same
            // key; the key is the Base64 of a 32-byte digest, so it is always 44 characters.
            string uniqueKey = GenerateHash(printerName.Trim().ToLowerInvariant());
            list.Add(new Printer
            {
                DisplayName = name,
                DriverName = printerName,
                UniqueKey = uniqueKey,
                LastSeen = System.DateTime.Now
            });
        }

        return list;
    }

    private static string GenerateHash(string input)
    {
        using var sha = SHA256.Create();
        byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
        return System.Convert.ToBase64String(bytes);
    }
}
