/*
 * Serializable letter model. Every list starts empty and every text run starts as black 11-point
 * Arial, so fields left unset keep these values.
 */
namespace Dravilor.Workspace.Models
{
    /// <summary>A letter: header and footer shared by all pages, a body per page; images in millimetres.</summary>
    public class LetterDocument
    {
        public int Version { get; set; } = 1;
        public List<LetterParagraph> Header { get; set; } = new();
        public List<LetterParagraph> Footer { get; set; } = new();
        public List<LetterImage> HeaderImages { get; set; } = new();
        public List<LetterImage> FooterImages { get; set; } = new();
        public List<LetterPage> Pages { get; set; } = new();

        /// <summary>
        /// Starts with one empty paragraph in the header, the footer and a single page body, and
        /// with no images.
        /// </summary>
        public static LetterDocument CreateDefault() => new()
        {
            Header = { new LetterParagraph() },
            Footer = { new LetterParagraph() },
            Pages = { new LetterPage { Body = { new LetterParagraph() } } }
        };
    }

    public class LetterPage
    {
        public List<LetterParagraph> Body { get; set; } = new();
        public List<LetterImage> Images { get; set; } = new();
    }

    public class LetterParagraph
    {
        /// <summary>
        /// Alignment is a plain string defaulting to "left"; nothing here checks its value.
        /// </summary>
        public string Alignment { get; set; } = "left";
        public List<LetterTextRun> Runs { get; set; } = new();
    }

    public class LetterTextRun
    {
        public string Text { get; set; } = string.Empty;
        public string FontFamily { get; set; } = "Arial";
        public double FontSize { get; set; } = 11;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public string Color { get; set; } = "#000000";
    }

    public class LetterImage
    {
        /// <summary>
        /// The image is held inline as a data URL string, with X, Y, Width and Height giving its
        /// placement.
        /// </summary>
        public string DataUrl { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
