/*
 * Applies English, German, Spanish or Italian typography to a translated string, and passes French
 * to Typographie. Typo first drops strings that cannot change. It then masks each zone matched by
 * Typographie.ZonesProtegees as a single private-use character, runs the ordered replacements of
 * Appliquer on the masked text, and puts the zones back in order. Results are cached in a shared
 * concurrent dictionary, keyed by language, quote flag and text.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelsaVel.Socle;

/// <summary>
/// Typographie propre aux langues autres que le français.
///
/// Chaque langue a ses propres règles, et il serait absurde de lui appliquer les
/// règles du français. Un texte allemand reçoit donc des guillemets allemands, et
/// les noms et les chemins de fichiers ne sont jamais touchés.
/// </summary>
public static class TypoLangues
{
    // =====================================================================
    // Unités, indicateurs & règles propres à chaque langue
    // =====================================================================

    // Unités qui prennent une espace insécable après le nombre.
    static readonly Dictionary<string, string> Unites = new()
    {
        ["de"] = "€|EUR|KB|MB|GB|TB|kB|ms|min|h|px|mm|cm|km|kg|Hz|kHz|fps|dpi" +
                 "|Tag(?:e|en|es)?|Stunden?|Minuten?|Sekunden?|Monat(?:e|en|s)?|Jahr(?:e|en|es)?|Wochen?|Bild(?:er|ern)?" +
                 "|Dateien|Datei|Seiten?|Projekt(?:e|en)?|Benutzer|Benutzern|Arbeitsplatz|Arbeitsplätze|Arbeitsplätzen" +
                 "|Computer|Computern|Zeichen|Elemente?n?",
        ["es"] = "€|EUR|KB|MB|GB|TB|kB|ms|min|h|px|mm|cm|km|kg|Hz|kHz|fps|dpi" +
                 "|días?|horas?|minutos?|segundos?|mes(?:es)?|años?|semanas?" +
                 "|imágenes|imagen|archivos?|páginas?|proyectos?|usuarios?|ordenadores?|equipos?|puestos?|caracteres|elementos?",
        ["it"] = "€|EUR|KB|MB|GB|TB|kB|ms|min|h|px|mm|cm|km|kg|Hz|kHz|fps|dpi" +
                 "|giorn[oi]|ore|ora|minut[oi]|second[oi]|mes[ei]|ann[oi]|settiman[ae]" +
                 "|immagin[ei]|file|pagin[ae]|progett[oi]|utent[ei]|computer|postazion[ei]|carattere|caratteri|element[oi]",
    };

    static readonly Dictionary<string, Regex> RegexUnite = Unites.ToDictionary(
        p => p.Key,
        p => new Regex(@"([0-9\uF000-\uF8FF])[ \u00a0](" + p.Value + @")(?![A-Za-zÀ-ÖØ-öø-ÿŒœ0-9_])", RegexOptions.CultureInvariant));

    /// <summary>
    /// German abbreviations such as "z. B." or "i.d.R.", with or without a space between the
    /// letter-dot pieces, and not glued to a neighbouring letter.
    /// </summary>
    static readonly Regex AbreviationsDe = new(
        @"(?<![A-Za-zÀ-ÖØ-öø-ÿŒœ])(?:z\.[ \u00a0\u202f]?B\.|d\.[ \u00a0\u202f]?h\.|u\.[ \u00a0\u202f]?a\.|u\.[ \u00a0\u202f]?U\.|o\.[ \u00a0\u202f]?ä\.|s\.[ \u00a0\u202f]?o\.|s\.[ \u00a0\u202f]?u\.|z\.[ \u00a0\u202f]?T\.|v\.[ \u00a0\u202f]?a\.|i\.[ \u00a0\u202f]?d\.[ \u00a0\u202f]?R\.|i\.[ \u00a0\u202f]?A\.|i\.[ \u00a0\u202f]?V\.)(?![A-Za-zÀ-ÖØ-öø-ÿŒœ])",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Opening and closing double quotes per language. Its keys are also the only languages besides
    /// French that Typo changes.
    /// </summary>
    static readonly Dictionary<string, (string O, string F)> Guillemets = new()
    {
        ["en"] = ("“", "”"), ["de"] = ("„", "“"), ["es"] = ("«", "»"), ["it"] = ("«", "»"),
    };
    /// <summary>
    /// Inner quotes per language; Spanish and Italian use curly double quotes here.
    /// </summary>
    static readonly Dictionary<string, (string O, string F)> Simples = new()
    {
        ["en"] = ("‘", "’"), ["de"] = ("‚", "‘"), ["es"] = ("“", "”"), ["it"] = ("“", "”"),
    };

    // =====================================================================
    // Protection de ce qui ne se traduit jamais + typographie commune
    // =====================================================================

    static readonly Regex Protege = new(Typographie.ZonesProtegees, RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Any private-use character already in the input makes Typo return the text untouched, because
    /// restoring treats every such character in the result as a placeholder.
    /// </summary>
    static readonly Regex Pua = new(@"[\uE000-\uF8FF]", RegexOptions.CultureInvariant);
    /// <summary>
    /// Cheap pre-check: text with no quote, euro sign, brace, colon, semicolon, exclamation or
    /// question mark, percent, dot or digit, and no "x.y." pattern, cannot change, so "Open file"
    /// is returned as is.
    /// </summary>
    static readonly Regex CheminRapide = new(@"['""«»“”„€{:;!?%.0-9]|[a-zA-Z]\.\s?[a-zA-Z]\.", RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly three dots, not part of a longer run: "Wait..." becomes "Wait…" but "...." stays.
    /// </summary>
    static readonly Regex Ellipse = new(@"(?<!\.)\.{3}(?!\.)", RegexOptions.CultureInvariant);
    /// <summary>
    /// A pair of straight single quotes around at most 200 characters on one line. The opening
    /// quote must not follow a letter, digit, placeholder or ’, so the apostrophe in "it's" never
    /// opens a pair.
    /// </summary>
    static readonly Regex PaireSimple = new(@"(?<![A-Za-zÀ-ÖØ-öø-ÿŒœ0-9\uE000-\uF8FF’])'([^'\n]{1,200}?)'(?![A-Za-zÀ-ÖØ-öø-ÿŒœ0-9])", RegexOptions.CultureInvariant);
    /// <summary>
    /// An apostrophe after a letter or placeholder, followed by a letter, digit, «, whitespace,
    /// closing punctuation or line end: "don't" becomes "don’t".
    /// </summary>
    static readonly Regex Apostrophe = new(@"(?<=[A-Za-zÀ-ÖØ-öø-ÿŒœ\uE000-\uF8FF])'(?=[A-Za-zÀ-ÖØ-öø-ÿŒœ0-9«\uE000-\uF8FF]|[\s.,;:!?)]|$)", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    static readonly Regex GuillemetsDroits = new(@"""([^""\n]{1,200}?)""", RegexOptions.CultureInvariant);
    static readonly Regex AvecContenu = new(@"[A-Za-zÀ-ÿŒœ0-9\uE000-\uF8FF]", RegexOptions.CultureInvariant);

    /// <summary>
    /// French quotes left in the translation, with the spaces inside them, so "« hola »" becomes
    /// "«hola»" in Spanish and “hola” in English.
    /// </summary>
    static readonly Regex OuvrantFrancais = new(@"«[ \t\u00a0\u202f]*", RegexOptions.CultureInvariant);
    static readonly Regex FermantFrancais = new(@"[ \t\u00a0\u202f]*»", RegexOptions.CultureInvariant);
    static readonly Regex AnglaisDe = new(@"“([^“”\n]{1,200}?)”", RegexOptions.CultureInvariant);

    /// <summary>
    /// Spaces before a colon that is followed by whitespace or a line end: "Name : x" becomes
    /// "Name: x", while "10 :30" is left alone.
    /// </summary>
    static readonly Regex AvantDeuxPoints = new(@"(?<=\S)[ \t\u00a0\u202f]+(?=:(?:[ \t\r\n]|$))", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Same rule for runs of ; ! and ?, which may also be followed by a closing bracket or quote:
    /// "Really ?" becomes "Really?".
    /// </summary>
    static readonly Regex AvantPonctuationHaute = new(@"(?<=\S)[ \t\u00a0\u202f]+(?=[;!?]+(?:[ \t\r\n)»”“""’‘]|$))", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "15%" as well as "15 %", but not a sign followed by a letter, digit or underscore.
    /// </summary>
    static readonly Regex PourcentInsecable = new(@"([0-9\uF000-\uF8FF])[ \t\u00a0\u202f]*%(?![A-Za-zÀ-ÖØ-öø-ÿŒœ0-9_])", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only removes spaces: "15 %" becomes "15%", and "15%" already matches nothing.
    /// </summary>
    static readonly Regex PourcentColle = new(@"([0-9\uF000-\uF8FF])[ \t\u00a0\u202f]+%", RegexOptions.CultureInvariant);
    static readonly Regex LettreAbreviation = new(@"[A-Za-zäöüÄÖÜ]\.", RegexOptions.CultureInvariant);
    static readonly Regex Restaure = new(@"[\uE000-\uF8FF]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Shared across threads. Typo empties it entirely once it holds 4096 entries, rather than
    /// evicting single entries.
    /// </summary>
    static readonly ConcurrentDictionary<string, string> Memoire = new();

    /// <summary>
    /// Applique la typographie de la langue : guillemets, apostrophes et
    /// espaces insécables. Le français passe par Typographie.
    /// </summary>
    public static string Typo(string langue, string texte, bool guillemets = true)
    {
        // null gives "", and "" stays "".
        if (string.IsNullOrEmpty(texte))
            return texte ?? "";
        if (langue == "fr")
            return Typographie.Typo(texte, guillemets);
        // Any code other than fr, en, de, es or it returns the text unchanged.
        if (!Guillemets.ContainsKey(langue))
            return texte;
        if (!CheminRapide.IsMatch(texte) || Pua.IsMatch(texte))
            return texte;

        // La même chaîne revient des centaines de fois dans un catalogue.
        string cle = langue + (guillemets ? "1" : "0") + texte;
        // The key is the code, then "1" or "0" for the quote flag, then the text. A hit skips
        // masking and every replacement.
        if (Memoire.TryGetValue(cle, out string? memoire))
            return memoire;

        var (masque, gardes) = Masquer(texte);
        string resultat = Appliquer(masque, langue, guillemets);
        int i = 0;
        // Each private-use character is replaced by the next saved zone in order. This works
        // because the input had none of its own, and Appliquer neither removes nor reorders them.
        resultat = Restaure.Replace(resultat, _ => gardes[i++]);

        // The size is checked before inserting, so the new result survives a clear.
        if (Memoire.Count >= 4096) Memoire.Clear();
        Memoire[cle] = resultat;
        return resultat;
    }

    /// <summary>
    /// Each protected zone becomes one character: U+F000 plus its index if it starts with '{',
    /// otherwise U+E000 plus its index. The index is taken modulo 2000, so the codes stay within
    /// U+E000–U+E7CF and U+F000–U+F7CF and the two kinds never overlap. Only the range matters
    /// later, since restoring goes by order.
    /// </summary>
    static (string Texte, List<string> Gardes) Masquer(string texte)
    {
        var gardes = new List<string>();
        string masque = Protege.Replace(texte, m =>
        {
            gardes.Add(m.Value);
            int decalage = m.Value.StartsWith('{') ? 0xF000 : 0xE000;
            return ((char)(decalage + (gardes.Count - 1) % 2000)).ToString();
        });
        return (masque, gardes);
    }

    /// <summary>
    /// The order is needed. Paired single quotes are handled before lone apostrophes; otherwise the
    /// closing quote of 'word' would already be ’ and the pair would never match.
    /// </summary>
    static string Appliquer(string t, string langue, bool guillemets)
    {
        var (ouvrant, fermant) = Guillemets[langue];
        var (simpleOuvrant, simpleFermant) = Simples[langue];

        t = Ellipse.Replace(t, "…");
        // Des apostrophes droites appariées deviennent des guillemets simples.
        t = PaireSimple.Replace(t, m => AvecContenu.IsMatch(m.Groups[1].Value)
            ? simpleOuvrant + m.Groups[1].Value + simpleFermant : m.Value);
        t = Apostrophe.Replace(t, "’");
        // Only when guillemets is true: "Save" becomes „Save“ in German, with its content trimmed.
        // Pairs with no letter, digit or placeholder inside are left straight.
        if (guillemets)
            t = GuillemetsDroits.Replace(t, m => AvecContenu.IsMatch(m.Groups[1].Value)
                ? ouvrant + m.Groups[1].Value.Trim() + fermant : m.Value);

        t = OuvrantFrancais.Replace(t, ouvrant);   // guillemets français restés dans la traduction
        t = FermantFrancais.Replace(t, fermant);

        // Also catches curly English pairs that the translation brought itself.
        if (langue == "de")
            t = AnglaisDe.Replace(t, "„$1“");      // allemand : “…” → „…“

        // Pas d'espace avant la ponctuation haute, contrairement au français.
        t = AvantDeuxPoints.Replace(t, "");
        t = AvantPonctuationHaute.Replace(t, "");

        // En allemand et en espagnol, « 15 % » prend une espace insécable ;
        // ailleurs, le signe se colle au nombre.
        if (langue == "de" || langue == "es")
            t = PourcentInsecable.Replace(t, m => m.Groups[1].Value + "\u00A0%");
        else
            t = PourcentColle.Replace(t, "$1%");

        // No entry for en, so English skips this step.
        if (RegexUnite.TryGetValue(langue, out Regex? unites))
            t = unites.Replace(t, m => m.Groups[1].Value + "\u00A0" + m.Groups[2].Value);

        if (langue == "de")
            t = AbreviationsDe.Replace(t, m => string.Join('\u202f',
                LettreAbreviation.Matches(m.Value).Select(x => x.Value)));

        return t;
    }
}
