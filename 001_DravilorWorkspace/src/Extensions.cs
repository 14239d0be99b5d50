/*
 * Extension methods for readable file sizes, relative age text, lowercase extensions, thumbnail
 * support checks and ETag strings.
 */
namespace Dravilor.Workspace
{
    public static class Extensions
    {
        private static string[] _filesizes = ["B", "KB", "MB", "GB", "TB", "PB", "EB"];

        public static string ToHumanReadableFileSize(this long bytes)
        {
            if (bytes < 0)
            {
                return "Ungültige Größe";
            }

            double size = bytes;
            int order = 0;

            // Divides by 1024 until the size is below 1024 or the unit reaches EB. For example,
            // 1536 bytes gives 1.5 at order 1, printed as "1.5 KB" with up to two decimals in the
            // current culture.
            while (size >= 1024.0 && order < _filesizes.Length - 1)
            {
                order++;
                size /= 1024.0;
            }

            return string.Format("{0:0.##} {1}", size, _filesizes[order]);
        }

        public static string ToModifiedString(this DateTime dt)
        {
            // dt is compared with local time, so it should be local, and the counts are rounded.
            // For example, 90 seconds is 1.5 minutes and prints "2 minutes"; a future time prints
            // "<1 minute".
            var diff = DateTime.Now - dt;

            if (diff.TotalMinutes < 1)
            {
                return "<1 minute";
            }
            if (diff.TotalHours < 1)
            {
                return diff.TotalMinutes.ToString("0") + " minutes";
            }
            if (diff.TotalDays < 1)
            {
                return diff.TotalHours.ToString("0") + " hours";
            }

            return diff.TotalDays.ToString("0") + " days";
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
            // The ticks wrapped in double quotes form a strong ETag that changes whenever the
            // timestamp changes.
            return "\"" + value.Ticks.ToString() + "\"";
        }

        public static string ToETag(this DateTimeOffset value)
        {
            return "\"" + value.Ticks.ToString() + "\"";
        }
    }
}
