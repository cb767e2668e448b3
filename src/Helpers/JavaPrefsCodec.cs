/*
 * Converts strings to and from the Java Preferences key escaping. '/' is doubled, upper-case
 * letters become '/' plus the lower-case letter, and non-ASCII characters and 'U' become "/u" plus
 * four lower-case hex digits. Decode reverses this.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZenbeVo.Desktop.Helpers;

internal static class JavaPrefsCodec
{
    /// <summary>
    /// Example: "AbU/é" encodes to "/ab/u0055///u00e9", and Decode turns that back into "AbU/é".
    /// </summary>
    internal static string Encode(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var encoded = new StringBuilder();
        foreach (var character in value)
        {
            if (character == '/')
            {
                encoded.Append("//");
            }
            // A capital U takes the code escape too, since "/u" and four hex digits decode as one
            // character.
            else if (character > 127 || character == 'U')
            {
                encoded.Append("/u");
                encoded.Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
            }
            else if (char.IsUpper(character))
            {
                encoded.Append('/');
                encoded.Append(char.ToLowerInvariant(character));
            }
            else
            {
                encoded.Append(character);
            }
        }

        return encoded.ToString();
    }

    /// <summary>
    /// Malformed escapes still decode to some text rather than failing.
    /// </summary>
    internal static string Decode(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var decoded = new StringBuilder();
        for (int i = 0; i < value.Length; i++)
        {
            char character = value[i];
            if (character != '/')
            {
                decoded.Append(character);
                continue;
            }

            // A lone trailing '/' is dropped.
            if (i + 1 >= value.Length)
            {
                break;
            }

            char marker = value[i + 1];
            if (marker == '/')
            {
                decoded.Append('/');
                i++;
                continue;
            }

            // Needs four characters after "/u". If they aren't hex, "/u" falls through to a
            // capital U, so "/uxyz1" gives "Uxyz1".
            if (marker == 'u' &&
                i + 5 < value.Length &&
                int.TryParse(value.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
            {
                decoded.Append((char)code);
                i += 5;
                continue;
            }

            // This is the standard Java Preferences encoding of an upper-case letter.
            decoded.Append(char.ToUpperInvariant(marker));
            i++;
        }

        return decoded.ToString();
    }
}
