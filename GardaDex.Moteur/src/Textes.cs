/*
 * Picks the interface language and turns French source texts into translated, culture-formatted
 * strings. Choisir decides the language from a forced code, the allowed list and the system UI
 * culture. Initialiser stores the allowed list and the result in shared static state. T, Traduire
 * and ModeleDe then read that state to look up the catalogue and format arguments, and Taille
 * builds MB or GB strings through the same path.
 */
namespace GardaDex.Moteur;

/// <summary>Traductions de l'interface du compilateur : 5 langues embarquées, compilées dans le programme.</summary>
public static class Textes
{
    /// <summary>
    /// These are the only codes Choisir and Initialiser accept; any other code is ignored.
    /// </summary>
    public static readonly IReadOnlyList<string> Toutes = ["fr", "en", "de", "es", "it"];

    /// <summary>Langues proposées par défaut : français, autrement anglais ; les trois autres
    /// langues restent traduites et peuvent être proposées explicitement.</summary>
    public static readonly IReadOnlyList<string> ProposeesParDefaut = ["fr", "en"];

    /// <summary>
    /// Set only by Initialiser, which passes it to Choisir.
    /// </summary>
    private static IReadOnlyCollection<string> _proposees = ProposeesParDefaut;

    /// <summary>Langue choisie au démarrage d'après la culture d'interface du système,
    /// parmi les langues proposées par défaut, avec repli sur l'anglais.</summary>
    public static string Langue { get; private set; } = Choisir(
        System.Globalization.CultureInfo.CurrentUICulture.Name);

    /// <summary>Vrai dès que l'interface n'est pas en français.</summary>
    public static bool ProduitEnAnglais => Langue != "fr";

    /// <summary>Vrai pour l'allemand, l'espagnol et l'italien, langues dans lesquelles
    /// le CLUF est affiché en anglais.</summary>
    public static bool ClufEnAnglaisDansAutreLangue => Langue is "de" or "es" or "it";

    /// <summary>Choisit la langue d'interface du compilateur.
    /// <paramref name="proposees"/> = langues autorisées (par défaut le français et l'anglais).
    /// <paramref name="imposee"/> = langue forcée : retenue en aperçu ou si elle est proposée,
    /// sinon repli. À défaut, la langue de <paramref name="cultureUi"/> si elle est proposée ;
    /// la culture invariante donne le français s'il est proposé. Le repli est l'anglais
    /// s'il est proposé, sinon le français.</summary>
    public static string Choisir(string cultureUi, IEnumerable<string>? proposees = null,
        string? imposee = null, bool apercu = false)
    {
        // A null list falls back to French and English, and duplicates collapse in the set; an
        // empty list leaves the set empty, so every branch ends in Repli and returns "fr".
        IEnumerable<string> proposeesEfficaces = proposees ?? ProposeesParDefaut;
        HashSet<string> ok = proposeesEfficaces.ToHashSet();

        // Returns "fr" even when French is not allowed, for example with only "de" allowed.
        string Repli()
            => ok.Contains("en") ? "en" : "fr";

        // Langue imposée : toujours retenue en aperçu, sinon seulement si elle est proposée.
        if (imposee != null && Toutes.Contains(imposee))
            return apercu || ok.Contains(imposee) ? imposee : Repli();

        // Culture invariante : français s'il est proposé ; sinon la langue de la culture.
        string tete = (cultureUi ?? "").Split('-', '_')[0].ToLowerInvariant();
        // "de-CH" yields "de", kept only if "de" is allowed; an empty culture name, as with the
        // invariant culture, yields "fr" when French is allowed.
        return tete is "" or "iv" ? (ok.Contains("fr") ? "fr" : Repli()) :
            Toutes.Contains(tete) && ok.Contains(tete) ? tete :
            Repli();
    }

    /// <summary>Calcule la langue d'affichage à partir des langues proposées et de la langue imposée.</summary>
    public static void Initialiser(IEnumerable<string>? proposees, string? imposee, bool apercu)
    {
        // ["it","xx","it"] becomes ["it"]; if nothing known remains, the defaults apply.
        List<string> voulues = (proposees ?? ProposeesParDefaut).Distinct().Where(Toutes.Contains).ToList();
        _proposees = voulues.Count > 0 ? voulues : ProposeesParDefaut;
        // Langue is first computed at type initialisation with the defaults, so calls to T made
        // before this one use that earlier choice.
        Langue = Choisir(System.Globalization.CultureInfo.CurrentUICulture.Name, _proposees, imposee, apercu);
    }

    /// <summary>Locale ICU/.NET BCP-47 pour le formatage régional.</summary>
    public static string Locale(string langue) => langue switch
    {
        "fr" => "fr-FR",
        "de" => "de-DE",
        "es" => "es-ES",
        "it" => "it-IT",
        _ => "en-GB",
    };

    /// <summary>Texte traduit et formaté selon la langue actuellement choisie.</summary>
    public static string T(string fr, params object[] arguments) => Traduire(Langue, fr, arguments);

    /// <summary>Texte traduit et formaté pour une langue explicite.</summary>
    public static string Traduire(string langue, string fr, params object[] arguments)
    {
        string modele = ModeleDe(langue, fr);
        // Without arguments the template is returned unformatted, so braces in it need no
        // escaping.
        string sortie = arguments.Length == 0 ? modele : string.Format(
            System.Globalization.CultureInfo.GetCultureInfo(Locale(langue)), modele, arguments);
        // Narrow no-break spaces in the typography result are replaced by ordinary no-break
        // spaces.
        return PelsaVel.Socle.TypoLangues.Typo(langue, sortie, true).Replace('\u202F', '\u00A0');
    }

    /// <summary>Résout le modèle traduit d'une clé française ; à défaut, le texte après
    /// <c>\u0004</c>, ou la clé entière.</summary>
    public static string ModeleDe(string langue, string fr)
    {
        // French never uses the catalogue; it returns the key itself.
        if (langue != "fr" && TextesCatalogue.Textes.TryGetValue(fr, out var candidats))
        {
            // An unknown language code reads the English column.
            string candidat = langue switch { "de" => candidats.De, "es" => candidats.Es, "it" => candidats.It, _ => candidats.En };
            if (!string.IsNullOrEmpty(candidat)) return candidat;
            // An empty entry for the target language falls back to the English entry.
            if (!string.IsNullOrEmpty(candidats.En)) return candidats.En;
        }
        int cutoff = fr.IndexOf('\u0004');
        return cutoff < 0 ? fr : fr[(cutoff + 1)..];
    }

    /// <summary>
    /// Goes through T, so the notice is looked up in the catalogue like any other key.
    /// </summary>
    public static string Copyright => T("© 2026 PelsaVel · Tous droits réservés");

    public static string Taille(long octets) => Taille(Langue, octets);

    public static string Taille(string langue, long octets)
    {
        // 5,000,000 bytes gives about 4.77, shown as "5 Mo"; 0 bytes shows "1 Mo"; 2048 MB
        // switches to GB and, in French, shows "2,0 Go".
        double mo = octets / 1048576.0;
        var culture = System.Globalization.CultureInfo.GetCultureInfo(Locale(langue));
        return mo < 1024
            ? Traduire(langue, "{0} Mo", Math.Max(1, Math.Round(mo)).ToString("0", culture))
            : Traduire(langue, "{0} Go", (mo / 1024.0).ToString("0.0", culture));
    }
}
