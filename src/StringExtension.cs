/*
 * String helpers for loading playlists. loadFromFile is an iterator, so the file is read only when
 * the result is enumerated, and a missing file yields nothing. Each entry is yielded unchanged if
 * IsValidUrl accepts it, or else combined with the playlist's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MzapService
{
    public static class StringExtension
    {
        // An absolute http, https or mms URL.
        public static bool IsValidUrl(this string text)
        {
            Uri uri;
            return Uri.TryCreate(text, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == "mms");
        }

        // The tracks of an M3U, M3U8 (UTF-8) or PLS playlist; a relative path is taken from the playlist's folder.
        public static IEnumerable<string> loadFromFile(string filePath)
        {
            if (!File.Exists(filePath))
                yield break;

            string extension = Path.GetExtension(filePath).ToLower();
            string folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            foreach (string text in File.ReadAllLines(filePath, extension == ".m3u8" ? Encoding.UTF8 : Encoding.Default))
            {
                string line = text.Trim();
                if (extension == ".pls")
                {
                    Match match = Regex.Match(line, @"^File\d+=(.*)$", RegexOptions.IgnoreCase);
                    // In a PLS file only FileN= lines count. Every other line, such as [playlist]
                    // or Title1=, becomes empty and is skipped below.
                    line = match.Success ? match.Groups[1].Value.Trim() : String.Empty;
                }

                // Also skips M3U directives such as #EXTM3U and #EXTINF.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                // Path.Combine returns the second path when it is already rooted, so absolute
                // entries stay as written.
                yield return line.IsValidUrl() ? line : Path.Combine(folder, line);
            }
        }
    }
}
