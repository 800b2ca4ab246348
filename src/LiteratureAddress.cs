/*
 * Validates and normalizes a DOI and a public HTTPS endpoint, then joins them into an article
 * address. DOI turns a bare, "doi:"-prefixed or resolver-URL form into a lowercase DOI. PublicURL
 * accepts only absolute https on port 443 with a DNS host name. ArticleURL runs both checks,
 * appends the escaped DOI to the root and checks the result again.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace PageBridge.Windows;

internal static partial class LiteratureAddress
{
    /// <summary>
    /// Accepts "10.", a registrant of 4 to 9 digits, a slash, then a suffix with no whitespace.
    /// </summary>
    [GeneratedRegex("^10\\.[0-9]{4,9}/[^\\s]+$", RegexOptions.CultureInvariant)]
    private static partial Regex DoiPattern();

    internal static string? DOI(string value)
    {
        value=value.Trim();
        if (value.StartsWith("doi:",StringComparison.OrdinalIgnoreCase))
        {
            value=value[4..].Trim();
        }
        if (Uri.TryCreate(value,UriKind.Absolute,out var candidate)
            && candidate.Scheme is "https" or "http"
            && candidate.UserInfo.Length==0
            && new[]{"doi.org","www.doi.org","dx.doi.org"}.Contains(candidate.Host.ToLowerInvariant()))
        {
            value=Uri.UnescapeDataString(candidate.AbsolutePath.TrimStart('/'));
        }
        if (value.Length>512 || value.Any(char.IsControl) || !DoiPattern().IsMatch(value))
        {
            return null;
        }
        return value.ToLowerInvariant();
    }

    internal static Uri? PublicURL(string value)
    {
        if (value.Length>4096
            || !Uri.TryCreate(value,UriKind.Absolute,out var candidate)
            || candidate.Scheme!="https"
            || candidate.UserInfo.Length>0
            || candidate.Port!=443
            || candidate.HostNameType!=UriHostNameType.Dns)
        {
            return null;
        }
        // A trailing dot is dropped. Empty labels such as "a..b" fail below, and the top label
        // needs a letter.
        var labels=candidate.IdnHost.TrimEnd('.').Split('.');
        var reserved=new[]{"localhost","local","internal","lan","home","invalid","test","onion"};
        if (labels.Length<2 || labels.Any(string.IsNullOrEmpty) || !labels[^1].Any(char.IsLetter) || reserved.Contains(labels[^1].ToLowerInvariant()))
        {
            return null;
        }
        return candidate;
    }

    internal static Uri? ArticleURL(string root,string doi)
    {
        if (PublicURL(root) is not { } endpoint || DOI(doi) is not { } normalized || endpoint.Query.Length>0 || endpoint.Fragment.Length>0)
        {
            return null;
        }
        var joined=endpoint.AbsoluteUri.TrimEnd('/')+"/"+string.Join("/",normalized.Split('/').Select(Uri.EscapeDataString));
        // Dot segments of the DOI are resolved: the article must stay under the configured root.
        return PublicURL(joined) is { } article && article.AbsolutePath.StartsWith(endpoint.AbsolutePath.TrimEnd('/')+"/",StringComparison.Ordinal) ? article : null;
    }
}
