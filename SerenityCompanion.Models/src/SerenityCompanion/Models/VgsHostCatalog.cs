/*
 * Turns the pipe-separated host string into name and host entries and looks entries up by either
 * side, ignoring case. Parse skips malformed pairs instead of failing. Both finders return the
 * first match, so with duplicate names or hosts the earliest entry wins.
 */
namespace SerenityCompanion.Models;

/// <summary>
/// One entry of the build's VGS host catalog: a stable <see cref="Name"/> (what the
/// cards store in <c>conf.setIdentity</c>) mapped to the <see cref="Host"/> Vault
/// tenanted domain the companion talks to for that name.
/// </summary>
public class VgsHostEntry
{
    public string? Name { get; set; }
    public string? Host { get; set; }
}

/// <summary>
/// Parses and matches the VGS host catalog. The catalog travels as a single string of
/// <c>Name=host</c> pairs separated by <c>|</c> - in the injected constant
/// <c>WhiteLabel.Brand.VgsHostsRaw</c> and on the <c>setHost</c> wire - so a host can
/// never contain either delimiter.
/// </summary>
public static class VgsHostCatalog
{
    /// <summary>Parses <c>Name=host|Name=host</c>. Blank input yields an empty list.</summary>
    public static IReadOnlyList<VgsHostEntry> Parse(string? raw)
    {
        var entries = new List<VgsHostEntry>();
        if (string.IsNullOrWhiteSpace(raw)) return entries;

        // RemoveEmptyEntries drops the empty pieces left by "||" or a trailing "|".
        foreach (var pair in raw.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            // Splits at the first '=', so "A=b=c" gives name A and host "b=c". A pair with no '='
            // (index -1), a leading '=' (index 0) or a trailing one is skipped; for example, in
            // "EU=" the index 2 equals Length - 1.
            if (separator <= 0 || separator == pair.Length - 1) continue;

            var name = pair.Substring(0, separator).Trim();
            var host = pair.Substring(separator + 1).Trim();
            // Catches pairs that are blank only after trimming, such as " =x", whose name trims to
            // empty.
            if (name.Length == 0 || host.Length == 0) continue;

            entries.Add(new VgsHostEntry { Name = name, Host = host });
        }

        return entries;
    }

    /// <summary>Finds a catalog entry by its case-insensitive name, or null.</summary>
    public static VgsHostEntry? FindByName(IReadOnlyList<VgsHostEntry>? entries, string? name)
    {
        if (entries is null || string.IsNullOrEmpty(name)) return null;
        foreach (var entry in entries)
            if (string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase)) return entry;
        return null;
    }

    /// <summary>Finds the catalog entry serving a host (case-insensitive), or null.</summary>
    public static VgsHostEntry? FindByHost(IReadOnlyList<VgsHostEntry>? entries, string? host)
    {
        if (entries is null || string.IsNullOrEmpty(host)) return null;
        foreach (var entry in entries)
            if (string.Equals(entry.Host, host, StringComparison.OrdinalIgnoreCase)) return entry;
        return null;
    }
}
