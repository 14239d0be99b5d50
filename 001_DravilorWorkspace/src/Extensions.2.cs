using System;
using System.IO;
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{
    public static class Extensions
    {
        private static string[] _filesizes = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

        public static string ToHumanReadableFileSize(this long bytes)
        {
            if (bytes < 0)
            {
                return "Ungültige Größe";
            }

            double length = bytes;
            int order = 0;

            while (length >= 1024 && order < _filesizes.Length - 1)
            {
                order++;
                length /= 1024;
            }

            return string.Format("{0:0.##} {1}", length, _filesizes[order]);
        }

        public static string ToModifiedString(this DateTime dt)
        {
            var span = DateTime.Now - dt;
            if (span.TotalMinutes < 1) return "<1 minute";
            if (span.TotalHours < 1) return span.TotalMinutes.ToString("0") + " minutes";
            if (span.TotalDays < 1) return span.TotalHours.ToString("0") + " hours";

            return span.TotalDays.ToString("0") + " days";
        }

        public static string GetExtension(this string value)
        {
            return Path.GetExtension(value).ToLower().Trim('.');
        }

        public static bool SupportsThumb(this string value)
        {
            var ext = value.GetExtension();
            return ext == "png" || ext == "jpg" || ext == "jpeg" || ext == "webp";
        }

        public static string ToETag(this DateTime value)
        {
            return "\"" + value.Ticks.ToString() + "\"";
        }

        public static string ToETag(this DateTimeOffset value)
        {
            return "\"" + value.Ticks.ToString() + "\"";
        }
    }
}
