/*
 * Renders a letter model into an in-memory A4 PDF, adding one PDF page for each letter page.
 * Render builds per-page placeholder values, then draws the header, page body and footer text into
 * their own clipped bands, and finally draws the header, footer and page images over that text.
 * Text takes this path: ResolvePlaceholders merges runs and substitutes $-tokens, Tokenize splits
 * the result into word and whitespace pieces, DrawParagraphs wraps the pieces greedily, and
 * DrawLine places and paints each line. A shared font resolver is installed once per process
 * before any font is created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using Dravilor.Workspace.Models;

namespace Dravilor.Workspace.Services;

public static class LetterPdfRenderer
{
    /// <summary>
    /// Points per millimetre (72 / 25.4); the layout constants below are millimetre values times
    /// this factor, e.g. 210 mm × 2.8346 = 595.28 points of page width.
    /// </summary>
    private const double MillimetersToPoints = 2.834645669291339;
    private const double PageWidth = 595.2755905511812;
    private const double PageHeight = 841.8897637795277;
    /// <summary>
    /// A 20 mm side margin, so ContentWidth is 210 − 2 × 20 = 170 mm.
    /// </summary>
    private const double HorizontalMargin = 56.69291338582678;
    private const double ContentWidth = 481.8897637795276;
    /// <summary>
    /// Bands measured from the top edge: header 12–28 mm, body 32–268 mm, footer 274–289 mm.
    /// </summary>
    private const double HeaderTop = 34.01574803149607;
    private const double HeaderHeight = 45.35433070866142;
    private const double BodyTop = 90.70866141732284;
    private const double BodyBottom = 759.6850393700788;
    private const double FooterTop = 776.6929133858268;
    private const double FooterBottom = 819.212598425197;
    /// <summary>
    /// Only used to size empty paragraphs, with the same 1.15 line factor as measured words.
    /// </summary>
    private const double DefaultFontSize = 11;
    private const double ParagraphSpacing = 3;
    /// <summary>
    /// Images that decode to more than 10 MiB are skipped.
    /// </summary>
    private const int MaxImageBytes = 10 * 1024 * 1024;

    /// <summary>
    /// The returned stream is rewound to position 0 and belongs to the caller. Passing renderedAt
    /// fixes the date and time placeholders; otherwise the local current time is used.
    /// </summary>
    public static MemoryStream Render(LetterDocument letter, string title, string userName, string userMail, DateTimeOffset? renderedAt = null)
    {
        // Must run before CreateFont builds any XFont.
        EnsureFontResolver();
        var pdf = new PdfDocument { Info = { Title = title } };
        // One timestamp serves the whole document, so every page shows the same date and time.
        var createdAt = renderedAt ?? DateTimeOffset.Now;
        var totalPages = letter.Pages.Count;
        for (var pageIndex = 0; pageIndex < totalPages; pageIndex++)
        {
            var page = letter.Pages[pageIndex];
            var placeholders = new PlaceholderValues(
                Page: (pageIndex + 1).ToString(CultureInfo.InvariantCulture),
                TotalPages: totalPages.ToString(CultureInfo.InvariantCulture),
                DateEnglish: createdAt.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
                DateGerman: createdAt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                TimeEnglish: createdAt.ToString("hh:mm tt", CultureInfo.InvariantCulture),
                TimeGerman: createdAt.ToString("HH:mm", CultureInfo.InvariantCulture),
                Title: title,
                UserName: userName,
                UserMail: userMail);
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(PageWidth);
            pdfPage.Height = XUnit.FromPoint(PageHeight);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            // Later drawings cover earlier ones: all text first, then header, footer and page
            // images, each painted over what came before it.
            DrawParagraphs(graphics, letter.Header, HeaderTop, HeaderTop + HeaderHeight, placeholders);
            DrawParagraphs(graphics, page.Body, BodyTop, BodyBottom, placeholders);
            DrawParagraphs(graphics, letter.Footer, FooterTop, FooterBottom, placeholders);
            DrawImages(graphics, letter.HeaderImages);
            DrawImages(graphics, letter.FooterImages);
            DrawImages(graphics, page.Images);
        }

        var stream = new MemoryStream();
        // Passing false keeps the MemoryStream open so the caller can read it after saving.
        pdf.Save(stream, false);
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Lays out paragraphs from top downwards and stops at the first line whose top is at or below
    /// bottom, dropping the rest of the band; the clip hides lines that start inside but extend
    /// past it.
    /// </summary>
    private static void DrawParagraphs(
        XGraphics graphics,
        IReadOnlyList<LetterParagraph> paragraphs,
        double top,
        double bottom,
        PlaceholderValues placeholders)
    {
        // Saving and restoring the state scopes the clip to this band, and every exit path
        // restores it.
        var state = graphics.Save();
        graphics.IntersectClip(new XRect(HorizontalMargin, top, ContentWidth, bottom - top));
        var y = top;
        foreach (var paragraph in paragraphs)
        {
            var words = new List<MeasuredWord>();
            var width = 0d;
            var height = 0d;
            foreach (var part in ResolvePlaceholders(paragraph.Runs, placeholders))
            {
                var run = part.Source;
                var font = CreateFont(run);
                foreach (var word in Tokenize(part.Text))
                {
                    var wordWidth = graphics.MeasureString(word, font).Width;
                    // A line is as tall as its largest font size × 1.15.
                    var wordHeight = run.FontSize * 1.15;
                    // A word moves to a new line only when the line already has content. A single
                    // token wider than 481.9 points is placed alone and gets clipped. Whitespace
                    // tokens count toward the width, e.g. 470 + a 20-point word = 490 > 481.9, so
                    // the line is flushed first.
                    if (words.Count > 0 && width + wordWidth > ContentWidth)
                    {
                        if (!DrawLine(graphics, paragraph.Alignment, words, width, height, ref y, bottom))
                        {
                            graphics.Restore(state);
                            return;
                        }

                        words = [];
                        width = 0;
                        height = 0;
                    }

                    words.Add(new MeasuredWord(word, run, font, wordWidth));
                    width += wordWidth;
                    height = Math.Max(height, wordHeight);
                }
            }

            // A paragraph with no text still advances one default line, so blank paragraphs keep
            // their vertical space.
            if (words.Count == 0)
            {
                y += DefaultFontSize * 1.15;
            }
            else if (!DrawLine(graphics, paragraph.Alignment, words, width, height, ref y, bottom))
            {
                graphics.Restore(state);
                return;
            }

            // Spacing is added after every paragraph, including the last one.
            y += ParagraphSpacing;
        }

        graphics.Restore(state);
    }

    private static bool DrawLine(
        XGraphics graphics,
        string alignment,
        IReadOnlyList<MeasuredWord> words,
        double width,
        double height,
        ref double y,
        double bottom)
    {
        // Only the line's top is compared with bottom; the height is not checked.
        if (y >= bottom)
        {
            return false;
        }

        // width includes leading and trailing whitespace tokens, so centred and right lines shift
        // by them. Any other alignment value falls back to left.
        var x = alignment switch
        {
            "center" => HorizontalMargin + (ContentWidth - width) / 2,
            "right" => PageWidth - HorizontalMargin - width,
            _ => HorizontalMargin
        };
        // The baseline sits one largest-font-size below the line top.
        var baseline = y + words.Max(word => word.Run.FontSize);
        foreach (var word in words)
        {
            var brush = new XSolidBrush(ParseColor(word.Run.Color));
            graphics.DrawString(word.Text, word.Font, brush, x, baseline, XStringFormats.BaseLineLeft);
            // Whitespace tokens are not underlined, so gaps between underlined words stay blank.
            if (word.Run.Underline && !string.IsNullOrWhiteSpace(word.Text))
            {
                // The underline runs one point below the baseline and is 0.6 points thick.
                var lineY = baseline + 1;
                graphics.DrawLine(new XPen(ParseColor(word.Run.Color), 0.6), x, lineY, x + word.Width, lineY);
            }

            x += word.Width;
        }

        y += height;
        return true;
    }

    /// <summary>
    /// Image X, Y, Width and Height are millimetres from the page's top-left corner. Entries that
    /// fail to decode are skipped without error.
    /// </summary>
    private static void DrawImages(XGraphics graphics, IReadOnlyList<LetterImage> images)
    {
        foreach (var image in images)
        {
            if (!TryDecodeDataUrl(image.DataUrl, out var bytes))
            {
                continue;
            }

            if (bytes is null)
            {
                continue;
            }

            using var imageStream = new MemoryStream(bytes);
            // The stream and image are disposed at the end of each iteration, after the draw.
            using var pdfImage = XImage.FromStream(() => imageStream);
            graphics.DrawImage(
                pdfImage,
                image.X * MillimetersToPoints,
                image.Y * MillimetersToPoints,
                image.Width * MillimetersToPoints,
                image.Height * MillimetersToPoints);
        }
    }

    private static XFont CreateFont(LetterTextRun run)
    {
        var style = XFontStyle.Regular;
        if (run.Bold)
        {
            style |= XFontStyle.Bold;
        }

        if (run.Italic)
        {
            style |= XFontStyle.Italic;
        }

        return new XFont(LetterFontResolver.NormalizeFamily(run.FontFamily), run.FontSize, style);
    }

    /// <summary>
    /// Joins all run texts, remembers which run owns each character, then scans left to right
    /// replacing tokens. A replacement takes the formatting of the run where its token starts, even
    /// if the token spans several runs. Consecutive output from the same run is merged.
    /// </summary>
    private static IReadOnlyList<ResolvedRun> ResolvePlaceholders(
        IReadOnlyList<LetterTextRun> runs,
        PlaceholderValues values)
    {
        var text = string.Concat(runs.Select(run => run.Text));
        if (text.Length == 0)
        {
            return [];
        }

        // sourceRuns[i] is the run that owns character i of text.
        var sourceRuns = new LetterTextRun[text.Length];
        var index = 0;
        foreach (var run in runs)
        {
            Array.Fill(sourceRuns, run, index, run.Text.Length);
            index += run.Text.Length;
        }

        // The first match wins, so $pages must come before $page: "$pages" gives the total count,
        // not the page number followed by "s".
        var replacements = new[]
        {
            ("$username", values.UserName),
            ("$usermail", values.UserMail),
            ("$date_en", values.DateEnglish),
            ("$date_de", values.DateGerman),
            ("$time_en", values.TimeEnglish),
            ("$time_de", values.TimeGerman),
            ("$pages", values.TotalPages),
            ("$title", values.Title),
            ("$page", values.Page)
        };
        var resolved = new List<ResolvedRun>();
        var sourceIndex = 0;
        while (sourceIndex < text.Length)
        {
            // Text that is not a placeholder is copied one character at a time.
            var replacement = text[sourceIndex].ToString();
            var consumed = 1;
            foreach (var (placeholder, value) in replacements)
            {
                if (text.AsSpan(sourceIndex).StartsWith(placeholder, StringComparison.Ordinal))
                {
                    replacement = value;
                    consumed = placeholder.Length;
                    break;
                }
            }

            var source = sourceRuns[sourceIndex];
            // Merging goes by reference, so two separate runs with identical formatting stay
            // separate pieces.
            if (resolved.Count > 0 && ReferenceEquals(resolved[^1].Source, source))
            {
                resolved[^1] = resolved[^1] with { Text = resolved[^1].Text + replacement };
            }
            else
            {
                resolved.Add(new ResolvedRun(replacement, source));
            }

            sourceIndex += consumed;
        }

        return resolved;
    }

    /// <summary>
    /// Splits text into maximal stretches of whitespace and non-whitespace, e.g. "Hi  there" gives
    /// "Hi", "  ", "there". Joining the pieces back together gives the original text.
    /// </summary>
    private static IEnumerable<string> Tokenize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }

        var start = 0;
        for (var index = 1; index <= text.Length; index++)
        {
            if (index == text.Length ||
                char.IsWhiteSpace(text[index]) != char.IsWhiteSpace(text[index - 1]))
            {
                yield return text[start..index];
                start = index;
            }
        }
    }

    /// <summary>
    /// Accepts only #RRGGBB; every other form, including #RGB, falls back to black.
    /// </summary>
    private static XColor ParseColor(string value)
    {
        if (value.Length == 7 && value[0] == '#' &&
            byte.TryParse(value.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var red) &&
            byte.TryParse(value.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var green) &&
            byte.TryParse(value.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var blue))
        {
            return XColor.FromArgb(red, green, blue);
        }

        return XColors.Black;
    }

    /// <summary>
    /// Accepts data:image/…;base64,payload and matches the prefix and suffix case-insensitively.
    /// Returns false for other URL forms, bad base64, or payloads over MaxImageBytes.
    /// </summary>
    private static bool TryDecodeDataUrl(string value, out byte[]? bytes)
    {
        bytes = null;
        var separator = value.IndexOf(',');
        if (separator < 0 || !value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) ||
            !value[..separator].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            bytes = Convert.FromBase64String(value[(separator + 1)..]);
            // The size limit is checked only after the whole payload has been decoded.
            return bytes.Length <= MaxImageBytes;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Double-checked locking, so the global resolver is assigned only once even when renders run
    /// concurrently.
    /// </summary>
    private static readonly object FontResolverLock = new();
    private static bool _fontResolverInitialized;

    private static void EnsureFontResolver()
    {
        if (_fontResolverInitialized)
        {
            return;
        }

        lock (FontResolverLock)
        {
            if (_fontResolverInitialized)
            {
                return;
            }

            PdfSharpCore.Fonts.GlobalFontSettings.FontResolver = new LetterFontResolver();
            _fontResolverInitialized = true;
        }
    }

    /// <summary>
    /// String values for one page's placeholders, built fresh in Render for each page.
    /// </summary>
    private sealed record PlaceholderValues(
        string Page,
        string TotalPages,
        string DateEnglish,
        string DateGerman,
        string TimeEnglish,
        string TimeGerman,
        string Title,
        string UserName,
        string UserMail);

    /// <summary>
    /// A piece of resolved text and the run whose formatting it uses.
    /// </summary>
    private sealed record ResolvedRun(string Text, LetterTextRun Source);

    /// <summary>
    /// A token together with its run, its font and its measured width, kept so DrawLine does not
    /// have to measure again.
    /// </summary>
    private sealed record MeasuredWord(string Text, LetterTextRun Run, XFont Font, double Width);
}
