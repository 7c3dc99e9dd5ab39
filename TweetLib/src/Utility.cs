using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace com.lanroza.Utility
{
    /// <summary>
    /// Small helpers shared by the stored procedures: encoding, validation and registry reads.
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// Percent-encodes a value for use in a query string or form body.
        /// </summary>
        public static string UrlEncode(string value)
        {
            return Uri.EscapeDataString(value);
        }

        public static bool IsEmail(string value)
        {
            return Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>
        /// Only absolute http and https addresses count as urls.
        /// </summary>
        public static bool IsUrl(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Returns the value name under HKEY_LOCAL_MACHINE\key as a string, or null when the key or
        /// the value is absent.
        /// </summary>
        public static string registryRead(string key, string name)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
            {
                object value = regKey == null ? null : regKey.GetValue(name);
                return value == null ? null : value.ToString();
            }
        }
    }
}
