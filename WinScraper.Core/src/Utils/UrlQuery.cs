using System.Globalization;

namespace WinScraper.Core.Utils;

/// <summary>Query-string edits on an address.</summary>
public static class UrlQuery
{
    /// <summary>
    /// The address with <paramref name="name"/> set to <paramref name="value"/>: an existing parameter
    /// is replaced in place, otherwise it is appended. The fragment is kept.
    /// </summary>
    public static string SetParameter(string url, string name, int value)
    {
        var fragmentAt = url.IndexOf('#');
        var fragment = fragmentAt >= 0 ? url.Substring(fragmentAt) : string.Empty;
        var rest = fragmentAt >= 0 ? url.Substring(0, fragmentAt) : url;

        var queryAt = rest.IndexOf('?');
        var path = queryAt >= 0 ? rest.Substring(0, queryAt) : rest;
        var pairs = queryAt >= 0
            ? rest.Substring(queryAt + 1).Split('&', StringSplitOptions.RemoveEmptyEntries).ToList()
            : new List<string>();

        var encodedName = Uri.EscapeDataString(name);
        var pair = encodedName + "=" + value.ToString(CultureInfo.InvariantCulture);
        var index = pairs.FindIndex(p => string.Equals(
            Uri.UnescapeDataString(p.Split('=')[0]), name, StringComparison.Ordinal));
        if (index >= 0) pairs[index] = pair; else pairs.Add(pair);

        return path + "?" + string.Join("&", pairs) + fragment;
    }
}
