using PdfSharpCore.Fonts;

namespace Dravilor.Workspace.Services;

/// <summary>
/// Resolves the five letter fonts to TrueType files Debian installs: Liberation Sans, Serif and Mono
/// (fonts-liberation) for Arial, Times New Roman and Courier New; DejaVu Serif and Sans
/// (fonts-dejavu-core and, for the italics, fonts-dejavu-extra) as the nearest faces for Georgia and Verdana.
/// </summary>
public sealed class LetterFontResolver : IFontResolver
{
    private static readonly string[] FontDirectories = ["/usr/share/fonts/truetype/liberation", "/usr/share/fonts/truetype/liberation2", "/usr/share/fonts/truetype/dejavu"];

    // Regular, bold, italic, bold italic file names per family.
    private static readonly Dictionary<string, string[]> Files = new(StringComparer.Ordinal)
    {
        ["Arial"] = ["LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf"],
        ["Times New Roman"] = ["LiberationSerif-Regular.ttf", "LiberationSerif-Bold.ttf", "LiberationSerif-Italic.ttf", "LiberationSerif-BoldItalic.ttf"],
        ["Courier New"] = ["LiberationMono-Regular.ttf", "LiberationMono-Bold.ttf", "LiberationMono-Italic.ttf", "LiberationMono-BoldItalic.ttf"],
        ["Georgia"] = ["DejaVuSerif.ttf", "DejaVuSerif-Bold.ttf", "DejaVuSerif-Italic.ttf", "DejaVuSerif-BoldItalic.ttf"],
        ["Verdana"] = ["DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf"],
    };

    public string DefaultFontName => "Arial";

    /// <summary>One of the five families; anything else falls back to Arial.</summary>
    public static string NormalizeFamily(string family) => Files.ContainsKey(family ?? "") ? family! : "Arial";

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var style = (isBold ? 1 : 0) + (isItalic ? 2 : 0);
        return new FontResolverInfo(Files[NormalizeFamily(familyName)][style]);
    }

    public byte[] GetFont(string faceName)
    {
        foreach (var directory in FontDirectories)
        {
            var path = Path.Combine(directory, faceName);
            if (File.Exists(path))
                return File.ReadAllBytes(path);
        }
        throw new FileNotFoundException("Font file not installed (Debian packages fonts-liberation, fonts-dejavu-core, fonts-dejavu-extra).", faceName);
    }
}
