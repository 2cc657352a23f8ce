using System.Net;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

public static class HtmlHelper
{
    private static readonly Regex BlockElements = new(@"<script\b.*?</script\s*>|<style\b.*?</style\s*>|<!--.*?-->",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Tags = new(@"<[^>]+>", RegexOptions.Compiled);

    private static readonly Regex LineBreaks = new(@"<br\s*/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Spaces = new(@"[ \t]+", RegexOptions.Compiled);

    private static readonly Regex BlankLines = new(@"\s*\n\s*", RegexOptions.Compiled);

    private static readonly Regex Links = new(@"(?<attribute>href\s*=\s*)(?<quote>"")(?!https?://|mailto:|tel:|//|#)/?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Optionally sanitize an HTML value.
    /// </summary>        
    public static string Sanitize(string html, bool sanitize)
    {
        if (string.IsNullOrEmpty(html) || !sanitize)
            return html ?? string.Empty;

        return HtmlSanitizer.Sanitize(html).Trim();
    }

    /// <summary>
    /// Rewrite purely relative link targets into absolute URLs based on the source shop base URI.
    /// </summary>        
    public static string AbsolutizeUrls(string html, string baseUrl)
    {
        if (string.IsNullOrEmpty(html) || string.IsNullOrWhiteSpace(baseUrl))
            return html ?? string.Empty;

        var root = baseUrl.Trim().TrimEnd('/');

        return Links.Replace(html, match => match.Groups["attribute"].Value + match.Groups["quote"].Value + root + "/");
    }

    /// <summary>
    /// Convert a (sanitized) HTML value to a plain-text string without tags.
    /// </summary>        
    public static string TextFromHtml(string html)
    {
        if (string.IsNullOrEmpty(html))
            return string.Empty;

        var text = BlockElements.Replace(html, string.Empty);
        text = LineBreaks.Replace(text, " ");
        text = Tags.Replace(text, string.Empty);
        text = WebUtility.HtmlDecode(text);
        text = Spaces.Replace(text, " ");
        text = BlankLines.Replace(text, " ");

        return text.Trim();
    }

    /// <summary>
    /// Cut a plain-text string to a maximum length, preferring a word boundary.
    /// </summary>        
    public static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text ?? string.Empty;

        var truncated = text[..Math.Max(0, maxLength - 3)];
        var space = truncated.LastIndexOf(' ');
        if (space > maxLength / 2)
            truncated = truncated[..space];

        return truncated.TrimEnd(' ', ',', '.', ';', ':') + "...";
    }

    /// <summary>
    /// Collapse every internal newline and repeated space of a plain-text value into single, trimmed spaces, so it can be stored in a single-line column.
    /// </summary>        
    public static string SingleLine(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        return Spaces.Replace(text.Replace('\r', ' ').Replace('\n', ' '), " ").Trim();
    }

    /// <summary>
    /// Remove any markup from a PrestaShop identifier (SKU, GTIN, manufacturer part number) so only the bare code is stored.
    /// </summary>        
    public static string Code(string code)
    {
        if (string.IsNullOrEmpty(code))
            return code;

        return code.Replace("<br />", string.Empty)
            .Replace("<br>", string.Empty)
            .Replace("<br/>", string.Empty)
            .Trim();
    }

    /// <summary>
    /// HTML-encode a plain-text value.
    /// </summary>        
    public static string Encode(string text)
    {
        return WebUtility.HtmlEncode(text ?? string.Empty);
    }
}
