using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Shared settings, text and decryption helpers used by both parts.
/// </summary>
public static class Utility
{
    /// <summary>
    /// Reads an appSettings value converted to T; a missing key gives default(T).
    /// </summary>
    public static T ReadAppSetting<T>(string pKey)
    {
        return ReadAppSetting<T>(pKey, default(T));
    }

    /// <summary>
    /// Reads an appSettings value converted to T; a missing key gives pDefault.
    /// </summary>
    public static T ReadAppSetting<T>(string pKey, T pDefault)
    {
        string value = ConfigurationManager.AppSettings[pKey];
        if (value == null)
            return pDefault;
        return (T)Convert.ChangeType(value, typeof(T));
    }

    /// <summary>
    /// "true" or "false" in any case; anything else is false.
    /// </summary>
    public static bool ToBool(string pValue)
    {
        bool result;
        return bool.TryParse(pValue, out result) && result;
    }

    /// <summary>
    /// Decrypts Base64 text protected with DPAPI (LocalMachine scope) back to its UTF-8 text.
    /// </summary>
    public static string Decrypt(string pEncrypted)
    {
        if (string.IsNullOrEmpty(pEncrypted))
            return pEncrypted;
        byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(pEncrypted), null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Substring that gives the part of the range inside the text, empty when none; never throws.
    /// </summary>
    public static string SubstringExt(string pText, int pStart, int pLength)
    {
        if (string.IsNullOrEmpty(pText))
            return string.Empty;
        int start = Math.Max(pStart, 0);
        int end = (int)Math.Min((long)pStart + pLength, pText.Length);
        return end > start ? pText.Substring(start, end - start) : string.Empty;
    }

    /// <summary>
    /// Replaces each literal, case-sensitive occurrence of pWord that is not part of a longer name.
    /// </summary>
    public static string ReplaceWholeWord(string pText, string pWord, string pReplacement)
    {
        if (string.IsNullOrEmpty(pText) || string.IsNullOrEmpty(pWord))
            return pText;
        string pattern = string.Format(@"(?<![\w@]){0}(?![\w@])", Regex.Escape(pWord));
        return Regex.Replace(pText, pattern, m => pReplacement);
    }

    /// <summary>
    /// Case-insensitive substring test; a null or empty value gives false.
    /// </summary>
    public static bool IsContains(this string pText, string pValue)
    {
        if (pText == null || string.IsNullOrEmpty(pValue))
            return false;
        return pText.IndexOf(pValue, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The comma-separated items, trimmed and converted to T; an empty text gives an empty list.
    /// </summary>
    public static List<T> ToListArray<T>(this string pText)
    {
        if (string.IsNullOrEmpty(pText))
            return new List<T>();
        return pText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(item => (T)Convert.ChangeType(item.Trim(), typeof(T)))
                    .ToList();
    }
}
