using System;
using Microsoft.Win32;
using System.Management;

namespace WinWaste.Services;

public static class WinKeyService
{
    /// <summary>
    /// Versucht den Windows Product Key aus verschiedenen Quellen zu lesen.
    /// </summary>
    public static string GetWindowsKey()
    {
        // The firmware key is tried first; the registry value is decoded only when that returns
        // nothing. Both failing gives an empty string, never null.
        string key = GetKeyFromBios();
        if (string.IsNullOrEmpty(key))
        {
            key = GetKeyFromRegistry();
        }
        return key;
    }

    private static string GetKeyFromBios()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT OA3xOriginalProductKey FROM Win32_SoftwareLicensingService");
            foreach (var obj in searcher.Get())
            {
                var key = obj["OA3xOriginalProductKey"]?.ToString();
                if (!string.IsNullOrEmpty(key)) return key;
            }
        }
        catch (Exception) { /* WMI-Zugriff fehlgeschlagen */ }
        return string.Empty;
    }

    private static string GetKeyFromRegistry()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            
            if (key != null)
            {
                byte[]? digitalProductId = key.GetValue("DigitalProductId") as byte[];
                if (digitalProductId != null)
                {
                    // A value shorter than 67 bytes makes the copy throw, and the catch turns that
                    // into an empty string.
                    return DecodeProductKey(digitalProductId);
                }
            }
        }
        catch (Exception) { /* Registry-Zugriff fehlgeschlagen */ }
        return string.Empty;
    }

    /// <summary>
    /// Treats 15 bytes starting at offset 52 as one number and divides it by 24 repeatedly. Each
    /// remainder picks a character from keyStaticChars, filled right to left. 25 characters plus 4
    /// dashes fill the 29 slots; a set newer-format flag in byte 66 places the 'N'.
    /// </summary>
    private static string DecodeProductKey(byte[] digitalProductId)
    {
        const string keyStaticChars = "BCDFGHJKMPQRTVWXY2346789";
        var productKey = new char[29];
        var digitalProductIdCopy = new byte[16];
        Array.Copy(digitalProductId, 52, digitalProductIdCopy, 0, 15);

        var newFormat = (digitalProductIdCopy[14] / 6) & 0x01;
        digitalProductIdCopy[14] = Convert.ToByte(digitalProductIdCopy[14] & Convert.ToByte(0xf7 | (newFormat & 0x02)));
        
        var current = 28;
        
        for (var i = 24; i >= 0; i--)
        {
            var x = 0;
            for (var j = 14; j >= 0; j--)
            {
                // x stays below 24*256 per step (at most 23*256+255 = 6143), so x / 24 always fits
                // in a byte.
                x = x * 256;
                x = digitalProductIdCopy[j] + x;
                digitalProductIdCopy[j] = Convert.ToByte(x / 24);
                x = x % 24;
            }
            productKey[current] = keyStaticChars[x];
            current--;
            // A dash follows every fifth character counted from the right, never at the front.
            if (i % 5 == 0 && i != 0)
            {
                productKey[current] = '-';
                current--;
            }
        }
        // The newer format (Windows 8 and later) drops the first character and puts an 'N' at the
        // position that character's value gives, so the dashes are set anew.
        if (newFormat == 1)
        {
            var plain = new string(productKey).Replace("-", "");
            plain = plain.Substring(1).Insert(keyStaticChars.IndexOf(plain[0]), "N");
            for (var d = 20; d > 0; d -= 5) plain = plain.Insert(d, "-");
            return plain;
        }
        return new string(productKey).Trim();
    }
}
