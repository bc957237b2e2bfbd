/*
 * French typography for interface texts: French quotes, apostrophes, ellipsis and narrow no-break
 * spaces before high punctuation. Zones matched by ZonesProtegees (format placeholders, URLs,
 * paths, file names) are never changed; TypoLangues uses the same pattern for other languages.
 */
using System.Text.RegularExpressions;

namespace PelsaVel.Socle;

/// <summary>Typographie française.</summary>
public static class Typographie
{
    /// <summary>Ce qui ne se traduit ni ne se corrige : jetons {…}, adresses, chemins, fichiers.</summary>
    public const string ZonesProtegees =
        @"\{[^{}\n]*\}|[A-Za-z][A-Za-z0-9+.-]*://\S+|[A-Za-z]:\\\S*|%[A-Za-z_]+%|\b[\w-]+\.(?:exe|json|txt|log|ico|png|lnk|dll)\b";

    static readonly Regex Protege = new(ZonesProtegees, RegexOptions.Multiline | RegexOptions.CultureInvariant);
    static readonly Regex Ellipse = new(@"(?<!\.)\.{3}(?!\.)", RegexOptions.CultureInvariant);
    static readonly Regex GuillemetsDroits = new(@"""[ \u00a0\u202f]*([^""\n]{1,200}?)[ \u00a0\u202f]*""", RegexOptions.CultureInvariant);
    static readonly Regex Apostrophe = new(@"(?<=\p{L})'(?=\p{L})", RegexOptions.CultureInvariant);
    static readonly Regex Ouvrant = new(@"«[ \u00a0\u202f]*", RegexOptions.CultureInvariant);
    static readonly Regex Fermant = new(@"[ \u00a0\u202f]*»", RegexOptions.CultureInvariant);
    static readonly Regex AvantHaute = new(@"(?<=\S)[ \u00a0\u202f]*(?=[;!?]+(?:\s|$|[)»]))", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    static readonly Regex AvantDeuxPoints = new(@"(?<=[^\s:])[ \u00a0\u202f]*(?=:(?:\s|$))", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>Applique la typographie française ; <paramref name="guillemets"/> : "…" devient « … ».</summary>
    public static string Typo(string texte, bool guillemets = true)
    {
        var gardes = new List<string>();
        var t = Protege.Replace(texte, m => { gardes.Add(m.Value); return ((char)(0xE000 + gardes.Count - 1)).ToString(); });
        t = Ellipse.Replace(t, "…");
        if (guillemets)
            t = GuillemetsDroits.Replace(t, "«$1»");
        t = Apostrophe.Replace(t, "’");
        t = Ouvrant.Replace(t, "«\u202F");
        t = Fermant.Replace(t, "\u202F»");
        t = AvantHaute.Replace(t, "\u202F");
        t = AvantDeuxPoints.Replace(t, "\u00A0");
        return Regex.Replace(t, @"[\uE000-\uE7FF]", m => gardes[m.Value[0] - 0xE000]);
    }
}
