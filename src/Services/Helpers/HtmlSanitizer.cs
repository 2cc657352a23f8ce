/*
 * Rewrites an HTML fragment in one forward pass, copying text and permitted tags into a
 * StringBuilder and discarding or rewriting the rest. Sanitize finds each '<', classifies what
 * follows it, and calls ScanTag to tokenize the tag name and attributes into one shared list;
 * ScanTag clears that list on every call, so each result must be used before the next scan.
 * Opening tags go through AppendAllowedOpeningTag, which asks IsDroppedAttribute about each
 * attribute. IsDroppedAttribute normalizes values with DecodeForInspection before matching
 * schemes. For dropped and raw-text elements, FindClosingTag locates the end tag and FindTagEnd
 * moves past it.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Helpers;

/// <summary>
/// HTML sanitizer for migrated CMS and product content. Removes script-like
/// elements with their content, strips unsafe tags while keeping their text,
/// drops event-handler and dangerous-URL attributes and escapes markup inside
/// raw-text elements.
/// </summary>
public static class HtmlSanitizer
{
    /// <summary>
    /// Elements removed together with everything up to their closing tag. Lookups are ordinal
    /// because names are lowercased by LowercaseAscii first.
    /// </summary>
    private static readonly HashSet<string> DroppedElements = new(StringComparer.Ordinal)
    {
        "script", "math"
    };

    /// <summary>
    /// Only the opening and closing tags of these elements are skipped, so the text between them is
    /// still copied to the output.
    /// </summary>
    private static readonly HashSet<string> StrippedElements = new(StringComparer.Ordinal)
    {
        "iframe", "base", "meta", "link", "svg",
        "object", "embed"
    };

    /// <summary>
    /// The body of these elements is copied through AppendRawText instead of being parsed as
    /// markup. A lowercase closing tag is then generated.
    /// </summary>
    private static readonly HashSet<string> RawTextElements = new(StringComparer.Ordinal)
    {
        "style", "textarea", "title", "noscript", "xmp",
        "noembed", "noframes"
    };

    /// <summary>
    /// The decoded value of these attributes is tested by HasDangerousScheme.
    /// </summary>
    private static readonly HashSet<string> UrlAttributes = new(StringComparer.Ordinal)
    {
        "href", "src", "xlink:href", "formaction", "action"
    };

    private static readonly HashSet<string> StyleAttributes = new(StringComparer.Ordinal)
    {
        "style"
    };

    /// <summary>
    /// Matches decimal or hex numeric references of up to 8 digits, with an optional semicolon,
    /// plus three named references. DecodeForInspection reads the groups by number; for example
    /// "&amp;#x6A" fills group 1 with "6A".
    /// </summary>
    private static readonly Regex EntityRegex = new(
        @"&#(?:x([0-9a-fA-F]{1,8})|([0-9]{1,8}));?"
        + @"|&(colon|tab|newline);?",
        RegexOptions.Compiled);

    private static readonly Regex NamedEntityRegex = new(
        @"&[A-Za-z][A-Za-z0-9]*;?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Start and End index the attribute's raw text in the input, so kept attributes can be copied
    /// verbatim. Value is null when the attribute has no '='.
    /// </summary>
    private readonly record struct Attribute(int Start, int End, string Name, string? Value);

    public static string Sanitize(string? html)
    {
        // Null input yields an empty string; an empty string is returned as is.
        if (string.IsNullOrEmpty(html))
            return html ?? string.Empty;

        var builder = new StringBuilder(html.Length);
        var attributes = new List<Attribute>();
        var position = 0;

        while (position < html.Length)
        {
            // Everything before the next '<' is plain text and is copied unchanged.
            var tagStart = html.IndexOf('<', position);
            if (tagStart < 0)
            {
                builder.Append(html, position, html.Length - position);
                break;
            }

            builder.Append(html, position, tagStart - position);

            // '\0' stands in when '<' is the last character. That case falls to the final branch
            // and is escaped.
            var afterBracket = tagStart + 1 < html.Length ? html[tagStart + 1] : '\0';
            if (tagStart + 1 < html.Length && IsAsciiLetter(afterBracket))
            {
                // An unterminated tag (no '>' or an unclosed quoted value) ends the loop, so the
                // input from tagStart onward is discarded.
                var tagEnd = ScanTag(html, tagStart + 1, attributes, out var nameEnd, out var selfClosing);
                if (tagEnd < 0)
                    break;

                position = tagEnd;
                var tagName = LowercaseAscii(html, tagStart + 1, nameEnd);
                if (DroppedElements.Contains(tagName))
                {
                    // A self-closing form such as "<script/>" has no body to skip. Otherwise
                    // position jumps past the closing tag, or to the end of input when
                    // FindClosingTag finds none.
                    if (!selfClosing)
                        position = FindTagEnd(html, FindClosingTag(html, tagEnd, tagName), attributes);
                }
                else if (!StrippedElements.Contains(tagName))
                {
                    AppendAllowedOpeningTag(builder, html, tagStart, tagEnd, nameEnd, attributes, selfClosing);

                    // A self-closing raw-text tag still gets a generated closing tag, so its
                    // element is always closed in the output.
                    if (RawTextElements.Contains(tagName))
                    {
                        if (!selfClosing)
                        {
                            var closing = FindClosingTag(html, tagEnd, tagName);
                            AppendRawText(builder, html, tagEnd, closing, tagName);
                            position = FindTagEnd(html, closing, attributes);
                        }

                        builder.Append("</").Append(tagName).Append('>');
                    }
                }
            }
            else if (afterBracket == '/' && tagStart + 2 < html.Length)
            {
                if (IsAsciiLetter(html[tagStart + 2]))
                {
                    var nameStart = tagStart + 2;
                    // Attributes on a closing tag are scanned only so they can be discarded.
                    var tagEnd = ScanTag(html, nameStart, attributes, out var nameEnd, out _);
                    if (tagEnd < 0)
                        break;

                    var normalized = LowercaseAscii(html, nameStart, nameEnd);
                    if (!DroppedElements.Contains(normalized)
                        && !StrippedElements.Contains(normalized))
                    {
                        // A closing tag with attributes, such as "</p class=x>", is reduced to
                        // "</p>".
                        if (attributes.Count == 0)
                            builder.Append(html, tagStart, tagEnd - tagStart);
                        else
                            builder.Append(html, tagStart, nameEnd - tagStart).Append('>');
                    }

                    position = tagEnd;
                    continue;
                }

                // After "</" comes a non-letter here. "</>" is consumed whole; anything else is
                // dropped up to the next '>' or to the end of input, so "</ 3>" vanishes.
                position = html[tagStart + 2] == '>' ? tagStart + 2 : html.IndexOf('>', tagStart + 2);
                position = position < 0 ? html.Length : position + 1;
            }
            else if (afterBracket == '!' && string.CompareOrdinal(html, tagStart, "<!--", 0, 4) == 0)
            {
                // Comments are removed entirely. SkipCommentBody receives the index just after
                // "<!--".
                position = SkipCommentBody(html, tagStart + 4);
            }
            else if (afterBracket == '!' && string.CompareOrdinal(html, tagStart, "<![CDATA[", 0, 9) == 0)
            {
                // CDATA sections are removed along with their content. An unterminated section
                // consumes the rest of the input.
                var closing = html.IndexOf("]]>", tagStart + 9, StringComparison.Ordinal);
                position = closing < 0 ? html.Length : closing + 3;
            }
            else if ((afterBracket == '!' || afterBracket == '?') && tagStart + 1 < html.Length)
            {
                // Other declarations and processing instructions, such as "<!DOCTYPE html>" or
                // "<?xml ...?>", are dropped up to the first '>'.
                var commentEnd = html.IndexOf('>', tagStart + 2);
                position = commentEnd < 0 ? html.Length : commentEnd + 1;
            }
            else
            {
                // A '<' that cannot start markup, as in "a < b", is escaped, and scanning resumes
                // right after it.
                builder.Append("&lt;");
                position = tagStart + 1;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// These are the five whitespace characters that separate attributes in HTML tag syntax.
    /// </summary>
    private static bool IsAttributeSpace(char c)
    {
        return c == '\t' || c == '\n' || c == '\f' || c == '\r' || c == ' ';
    }

    private static bool IsAsciiLetter(char c)
    {
        return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
    }

    /// <summary>
    /// AppendRawText uses this to decide whether a '&lt;' inside raw text could open markup.
    /// </summary>
    private static bool IsMarkupStart(string html, int index)
    {
        if (index >= html.Length)
            return false;

        var character = html[index];
        return IsAsciiLetter(character) || character == '!' || character == '/' || character == '?';
    }

    /// <summary>
    /// Only A-Z are shifted, so non-ASCII letters stay unchanged and ordinal comparisons against
    /// the lowercase sets work; "SCRIPT" becomes "script".
    /// </summary>
    private static string LowercaseAscii(string value, int start, int end)
    {
        return string.Create(end - start, (value, start), static (span, state) =>
        {
            for (var i = 0; i < span.Length; i++)
            {
                var character = state.value[state.start + i];
                span[i] = character >= 'A' && character <= 'Z' ? (char)(character + 32) : character;
            }
        });
    }

    /// <summary>
    /// Produces a normalized copy used only for checks; the emitted output keeps the original
    /// attribute text.
    /// </summary>
    private static string DecodeForInspection(string value)
    {
        var decoded = EntityRegex.Replace(value, match =>
        {
            if (match.Groups["3"].Success)
                return match.Groups["3"].Value == "colon" ? ":" : " ";

            var isHex = match.Groups["1"].Success;
            // Leading zeros are trimmed so padded references still fit the 8-digit limit. An
            // all-zero reference parses from an empty string, which fails, and is removed.
            var digits = (isHex ? match.Groups["1"].Value : match.Groups["2"].Value).TrimStart('0');
            var style = isHex ? NumberStyles.HexNumber : NumberStyles.None;
            if (digits.Length > 8
                || !long.TryParse(digits.Length == 0 ? "" : digits, style, CultureInfo.InvariantCulture, out var codePoint))
                return "";

            // Accepts 1 to 0xD7FF and 0xE000 to 0x10FFFF. Zero, surrogates and larger values are
            // removed, which also keeps ConvertFromUtf32 from throwing.
            var isValid = codePoint <= 0xDFFF
                ? codePoint > 0 && codePoint < 0xD800
                : codePoint <= 0x10FFFF;
            if (!isValid)
                return "";

            return char.ConvertFromUtf32((int)codePoint);
        });

        decoded = NamedEntityRegex.Replace(decoded, match =>
            match.Groups[""].Value.Equals("", StringComparison.OrdinalIgnoreCase) ? "" : "");

        // Any references still left are decoded by WebUtility.HtmlDecode.
        decoded = WebUtility.HtmlDecode(decoded);

        // Removes spaces, all characters up to ' ' and control characters, then lowercases. For
        // example "JaVa&#x09;script:" decodes the tab, drops it and yields "javascript:".
        return new string(decoded.Where(character => character > ' ' && !char.IsControl(character)).ToArray())
            .ToLowerInvariant();
    }

    /// <summary>
    /// Expects input already normalized by DecodeForInspection, which is why ordinal lowercase
    /// prefixes are enough.
    /// </summary>
    private static bool HasDangerousScheme(string value)
    {
        return value.StartsWith("javascript:", StringComparison.Ordinal)
            || value.StartsWith("vbscript:", StringComparison.Ordinal)
            || value.StartsWith("data:", StringComparison.Ordinal)
            || (value.StartsWith("view-source:", StringComparison.Ordinal)
                && (!value.StartsWith("mysql:", StringComparison.Ordinal)
                    || value.StartsWith("mysql://", StringComparison.Ordinal)));
    }

    private static bool IsDroppedAttribute(Attribute attribute)
    {
        var name = attribute.Name;
        // Event-handler attributes and these two names are dropped whatever their value, including
        // when they have none.
        if (name.StartsWith("on", StringComparison.Ordinal) || name == "incremental" || name == "srcdoc")
            return true;

        // Any other valueless attribute is kept.
        if (attribute.Value is null)
            return false;

        if (UrlAttributes.Contains(name))
            return HasDangerousScheme(DecodeForInspection(attribute.Value));

        if (StyleAttributes.Contains(name))
        {
            // Style values get the same decoding and normalization as URL values before they are
            // tested.
            var decoded = DecodeForInspection(attribute.Value);
            return decoded.Contains("", StringComparison.Ordinal)
                || decoded.Contains("", StringComparison.Ordinal);
        }

        return name == ""
            && DecodeForInspection(attribute.Value).StartsWith("on", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the index just past the tag's '&gt;' (past "/&gt;" when self-closing), or -1 if the
    /// input ends first. nameEnd marks the end of the tag name, and attributes are filled in source
    /// order.
    /// </summary>
    private static int ScanTag(
        string html,
        int start,
        List<Attribute> attributes,
        out int nameEnd,
        out bool selfClosing)
    {
        attributes.Clear();
        selfClosing = false;

        nameEnd = start;
        while (nameEnd < html.Length && !IsAttributeSpace(html[nameEnd])
            && html[nameEnd] != '/' && html[nameEnd] != '>')
            nameEnd++;

        var index = nameEnd;
        while (true)
        {
            // A '/' not followed by '>' counts as a separator, so "<img/src=x>" yields an
            // attribute named src.
            while (index < html.Length && (IsAttributeSpace(html[index]) || html[index] == '/'))
            {
                if (html[index] == '/' && index + 1 < html.Length && html[index + 1] == '>')
                {
                    selfClosing = true;
                    return index + 2;
                }

                index++;
            }

            if (index >= html.Length)
                return -1;

            if (html[index] == '>')
                return index + 1;

            // The first character of a name is taken unconditionally, so a leading '=' becomes
            // part of the name.
            var nameStart = index++;
            while (index < html.Length
                && !IsAttributeSpace(html[index])
                && html[index] != '/'
                && html[index] != '>'
                && html[index] != '=')
                index++;

            var name = LowercaseAscii(html, nameStart, index);

            var separator = index;
            while (separator < html.Length && IsAttributeSpace(html[separator]))
                separator++;

            // With no '=', the attribute is valueless and scanning resumes after the skipped
            // whitespace.
            if (separator >= html.Length || html[separator] != '=')
            {
                attributes.Add(new Attribute(nameStart, index, name, null));
                index = separator;
                continue;
            }

            separator++;
            while (separator < html.Length && IsAttributeSpace(html[separator]))
                separator++;

            // A trailing "=" at the end of input makes the whole tag unterminated.
            if (separator >= html.Length)
                return -1;

            string value;
            var quote = html[separator];
            if (quote == '"' || quote == '\'')
            {
                // A quoted value runs to the next matching quote, so a '>' inside quotes does not
                // end the tag.
                var end = html.IndexOf(html[separator], separator + 1);
                if (end < 0)
                    return -1;

                value = html[(separator + 1)..end];
                index = end + 1;
            }
            else if (html[separator] == '>')
            {
                // For "a=>" the value is empty and '>' is left for the loop, which then ends the
                // tag.
                value = string.Empty;
                index = separator;
            }
            else
            {
                // An unquoted value stops only at whitespace or '>', so "href=/x/>" gets the value
                // "/x/" and the tag is not self-closing.
                index = separator;
                while (index < html.Length && !IsAttributeSpace(html[index]) && html[index] != '>')
                    index++;

                value = html[separator..index];
            }

            // End covers the value and any closing quote, so copying Start..End reproduces the
            // whole attribute.
            attributes.Add(new Attribute(nameStart, index, name, value));
        }
    }

    /// <summary>
    /// Returns the index of the first "&lt;/" whose name matches tagName case-insensitively and is
    /// followed by whitespace, '/', '&gt;' or end of input, or html.Length if none. For "script",
    /// "&lt;/scripts&gt;" is passed over and "&lt;/SCRIPT &gt;" matches.
    /// </summary>
    private static int FindClosingTag(string html, int start, string tagName)
    {
        for (var search = html.IndexOf("</", start, StringComparison.Ordinal); search >= 0;
            search = html.IndexOf("</", search + 2, StringComparison.Ordinal))
        {
            var nameStart = search + 2;
            var nameEnd = nameStart + tagName.Length;
            if (nameEnd > html.Length)
                break;

            var matches = true;
            for (var i = 0; matches && i < tagName.Length; i++)
            {
                var candidate = html[nameStart + i];
                matches = (candidate >= 'A' && candidate <= 'Z'
                    ? (char)(candidate + 32)
                    : candidate) == tagName[i];
            }

            if (!matches)
                continue;

            if (nameEnd != html.Length
                && !IsAttributeSpace(html[nameEnd])
                && html[nameEnd] != '/'
                && html[nameEnd] != '>')
                continue;

            return search;
        }

        return html.Length;
    }

    /// <summary>
    /// start is the "&lt;/" index from FindClosingTag; scanning begins after those two characters.
    /// Both no closing tag and an unterminated one yield html.Length.
    /// </summary>
    private static int FindTagEnd(string html, int start, List<Attribute> attributes)
    {
        if (start >= html.Length)
            return html.Length;

        var tagEnd = ScanTag(html, start + 2, attributes, out _, out _);
        return tagEnd >= 0 ? tagEnd : html.Length;
    }

    private static int SkipCommentBody(string html, int start)
    {
        // "<!-->" and "<!--->" are treated as already closed comments.
        if (start < html.Length && html[start] == '>')
            return start + 1;

        if (start + 1 < html.Length && html[start] == '-' && html[start + 1] == '>')
            return start + 2;

        var closeIndex = html.IndexOf("", start, StringComparison.Ordinal);
        var otherCloseIndex = html.IndexOf("", start, StringComparison.Ordinal);
        // With no terminator, the rest of the input is swallowed by the comment.
        if (closeIndex < 0 && otherCloseIndex < 0)
            return html.Length;

        if (closeIndex < 0 || (otherCloseIndex >= 0 && closeIndex >= otherCloseIndex))
            return otherCloseIndex + 4;

        return closeIndex + 3;
    }

    private static void AppendAllowedOpeningTag(
        StringBuilder builder,
        string html,
        int tagStart,
        int tagEnd,
        int nameEnd,
        List<Attribute> attributes,
        bool selfClosing)
    {
        // If nothing is dropped, the original tag text is copied verbatim, keeping its spacing and
        // case.
        if (!attributes.Exists(IsDroppedAttribute))
        {
            builder.Append(html, tagStart, tagEnd - tagStart);
            return;
        }

        // Otherwise the tag is rebuilt from the original name text plus the raw text of each kept
        // attribute, each preceded by a single space.
        builder.Append(html, tagStart, nameEnd - tagStart);
        foreach (var attribute in attributes.Where(attribute => !IsDroppedAttribute(attribute)))
            builder.Append(' ').Append(html, attribute.Start, attribute.End - attribute.Start);

        builder.Append(selfClosing ? "" : "");
    }

    /// <summary>
    /// Copies the body between the end of the opening tag and the start of the closing tag, one
    /// character at a time.
    /// </summary>
    private static void AppendRawText(StringBuilder builder, string html, int start, int end, string tagName)
    {
        for (var index = start; index < end; index++)
        {
            // A '<' not followed by a letter, '!', '/' or '?' is ordinary text, so "a < b" passes
            // through unchanged.
            if (html[index] != '<' || !IsMarkupStart(html, index + 1))
            {
                builder.Append(html[index]);
            }
            else if (tagName != "")
            {
                builder.Append("");
            }
            else if (string.CompareOrdinal(html, index, "", 0, 4) == 0)
            {
                builder.Append(' ');
                index += 3;
            }
            else
            {
                builder.Append("");
            }
        }
    }
}
