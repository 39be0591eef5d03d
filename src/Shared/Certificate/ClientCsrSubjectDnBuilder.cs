/*
 * Validates client CSR subject options and renders them as a comma-separated distinguished name in
 * the fixed order CN, O, OU, L, ST, C. All checks run before any attribute is built, so invalid
 * input throws ArgumentException without a partial result. Values pass through EscapeDnValue,
 * which wraps values with special characters in quotes instead of escaping each character.
 */
using System.Text;

namespace AlreLio.Shared.Certificate;

/// <summary>
/// Builds an escaped distinguished name from client CSR subject options.
/// </summary>
public static class ClientCsrSubjectDnBuilder
{
    /// <summary>
    /// The limits apply to the raw value length before escaping, so quotes and backslashes added
    /// later do not count toward them.
    /// </summary>
    private const int MaxCommonNameLength = 64;
    private const int MaxOrganizationLength = 64;
    private const int MaxOrganizationalUnitLength = 64;
    private const int MaxLocalityLength = 128;
    private const int MaxStateLength = 128;

    public static string Build(ClientCsrSubjectOptions subject)
    {
        ArgumentNullException.ThrowIfNull(subject);

        if (string.IsNullOrWhiteSpace(subject.CommonName))
        {
            throw new ArgumentException("Common name is required.", nameof(subject));
        }

        ValidateLength(subject.CommonName, MaxCommonNameLength, "Common name");
        ValidateOptionalLength(subject.Organization, MaxOrganizationLength, "Organization");
        ValidateOptionalLength(subject.OrganizationalUnit, MaxOrganizationalUnitLength, "Organizational unit");
        ValidateOptionalLength(subject.Locality, MaxLocalityLength, "Locality");
        ValidateOptionalLength(subject.State, MaxStateLength, "State");

        // When present, Country must be exactly two letters, so an empty string is rejected. It is
        // upper-cased on output, so de becomes C=DE.
        if (subject.Country is not null && (subject.Country.Length != 2 || !subject.Country.All(char.IsLetter)))
        {
            throw new ArgumentException("Country must be a 2-letter code.", nameof(subject));
        }

        List<string> attributes = new(6) { FormatAttribute("CN", subject.CommonName) };

        // Optional fields are added whenever they are non-null, so an empty string yields an
        // attribute with an empty value, such as O=.
        if (subject.Organization is not null)
        {
            attributes.Add(FormatAttribute("O", subject.Organization));
        }

        if (subject.OrganizationalUnit is not null)
        {
            attributes.Add(FormatAttribute("OU", subject.OrganizationalUnit));
        }

        if (subject.Locality is not null)
        {
            attributes.Add(FormatAttribute("L", subject.Locality));
        }

        if (subject.State is not null)
        {
            attributes.Add(FormatAttribute("ST", subject.State));
        }

        if (subject.Country is not null)
        {
            attributes.Add(FormatAttribute("C", subject.Country.ToUpperInvariant()));
        }

        return string.Join(",", attributes);
    }

    private static void ValidateOptionalLength(string? value, int maxLength, string fieldName)
    {
        if (value is null)
        {
            return;
        }

        ValidateLength(value, maxLength, fieldName);
    }

    private static void ValidateLength(string value, int maxLength, string fieldName)
    {
        if (value.Length > maxLength)
        {
            throw new ArgumentException($"{fieldName} must be at most {maxLength} characters.", fieldName);
        }
    }

    private static string FormatAttribute(string type, string value)
    {
        return type + "=" + EscapeDnValue(value);
    }

    /// <summary>Quotes a distinguished name value when it has surrounding spaces or special characters.</summary>
    internal static string EscapeDnValue(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Leading or trailing spaces, or any listed special character anywhere, trigger quoting. A
        // value with only inner spaces, such as New York, is returned unchanged.
        bool needsQuoting = value.StartsWith(' ') || value.EndsWith(' ')
            || value.Any(static character => character is '"' or '#' or '+' or ',' or ';' or '<' or '=' or '>' or '\\');

        if (!needsQuoting)
        {
            return value;
        }

        StringBuilder builder = new(value.Length + 2);
        builder.Append('"');

        // Inside the quotes, only double quotes and backslashes get a preceding backslash.
        // Example: a,b becomes "a,b", and say "hi" becomes "say \"hi\"".
        foreach (char character in value)
        {
            if (character is '"' or '\\')
            {
                builder.Append('\\');
            }

            builder.Append(character);
        }

        builder.Append('"');

        return builder.ToString();
    }
}
