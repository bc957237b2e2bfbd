/*
 * Finds a payload in an installer file through a 48-byte footer, loads its JSON index and works on
 * the Brotli-compressed tar archive it points to. Ouvrir is the only way to get an instance.
 * VerifierIntegrite, Extraire and EcrireDesinstalleur then each reopen the file by path, with
 * shared read and delete access, and read only the archive window or the base length.
 * EcrireDesinstalleur rebuilds the uninstaller from the start of the installer file, plus the
 * patches and tail stored in the index, and checks its SHA-256 when the index gives one.
 */
using System.Buffers.Binary;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelsaVel.Installeur;

namespace GardaDex.Moteur;

/// <summary>Index d'une charge utile : ce qu'elle contient et ce qu'il faut reconstituer.</summary>
public sealed class IndexCharge
{
    public string Produit { get; set; } = "";
    public string Version { get; set; } = "";
    public int NombreFichiers { get; set; }
    /// <summary>
    /// Extraire reports this as the total in its progress, rather than measuring anything.
    /// </summary>
    public long TailleTotale { get; set; }
    public long TailleArchive { get; set; }
    /// <summary>
    /// Hexadecimal digest, compared ignoring case by VerifierIntegrite.
    /// </summary>
    public string Sha256Archive { get; set; } = "";

    /// <summary>Octets à récrire dans la base du désinstalleur.</summary>
    public List<Correctif> Correctifs { get; set; } = new();

    /// <summary>Octets ajoutés à la fin du désinstalleur, en base 64. Null s'il n'y en a pas.</summary>
    public string? Queue { get; set; }

    /// <summary>Taille de la base du désinstalleur, avant correctif et queue.</summary>
    public long LongueurBase { get; set; }

    /// <summary>Hachage du désinstalleur reconstitué. Null : pas de contrôle.</summary>
    public string? Sha256Desinstalleur { get; set; }

    /// <summary>Date de fabrication de la charge.</summary>
    public string DateFabrication { get; set; } = "";
    public string Architecture { get; set; } = "x64";
}

/// <summary>
/// One patch: bytes in base 64, written at an absolute offset of the rebuilt uninstaller, over its
/// base or past its end.
/// </summary>
public sealed class Correctif
{
    public long Position { get; set; }
    public string Donnees { get; set; } = "";
}

/// <summary>
/// La charge utile d'un installeur : une archive tar compressée en Brotli,
/// placée dans le fichier de l'installeur, avec son index JSON et un pied de
/// 48 octets qui les situe.
/// </summary>
public sealed class ChargeUtile
{
    public string Fichier { get; }
    public IndexCharge Index { get; }
    /// <summary>
    /// The archive window inside Fichier, as read from the footer.
    /// </summary>
    public long DebutArchive { get; }
    public long LongueurArchive { get; }

    /// <summary>
    /// Footer layout: bytes 0–7 hold the "NMCHARGE" token and 8–11 the format as a little-endian
    /// int32. Bytes 16–23 hold the archive start, 24–31 its length, 32–39 the JSON start and 40–47
    /// its length, all little-endian int64. Bytes 12–15 are not read.
    /// </summary>
    const int TailleEntete = 48;
    /// <summary>
    /// Any other value makes Ouvrir throw.
    /// </summary>
    const int Format = 1;

    /// <summary>
    /// Private: instances come only from Ouvrir, after the footer and index have been checked.
    /// </summary>
    ChargeUtile(string fichier, IndexCharge index, long debut, long longueur)
    {
        Fichier = fichier; Index = index; DebutArchive = debut; LongueurArchive = longueur;
    }

    /// <summary>Lit le pied et l'index ; null si le fichier ne porte pas de charge.</summary>
    public static ChargeUtile? Ouvrir(string fichier)
    {
        using var flux = new FileStream(fichier, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // taille is the logical end of the payload area. It moves back to the certificate start
        // only when the security directory is non-empty, starts inside the file and ends at most 8
        // bytes before the physical end.
        long taille = flux.Length;

        // Sur un .exe signé, le certificat Authenticode suit la charge :
        // l'archive finit donc là où commence le certificat.
        if (PortableExecutable.RepertoireSecurite(flux) is { Offset: > 0, Taille: > 0 } s && s.Offset + s.Taille >= flux.Length - 8
            && s.Offset < flux.Length)
            taille = s.Offset;

        // Only the last 112 bytes or fewer are searched. With fewer than 48 bytes the loop never
        // runs and the method returns null.
        int n = (int)Math.Min(taille, 112);
        var queue = new byte[n];
        flux.Position = taille - n;
        flux.ReadExactly(queue);

        // rfind du jeton dans la queue.
        byte[] motif = Encoding.ASCII.GetBytes("NMCHARGE");
        // Searches backward from the last possible start: with n = 112, i runs from 64 down to 0,
        // so the token nearest the end wins.
        for (int i = n - TailleEntete; i >= 0; i--)
        {
            if (!queue.AsSpan(i, 8).SequenceEqual(motif)) continue;

            var entete = queue.AsSpan(i, TailleEntete);
            int format = BinaryPrimitives.ReadInt32LittleEndian(entete[8..]);
            // A token with an unknown format throws instead of searching further back.
            if (format != Format) throw new InvalidDataException($"format de charge {format} inconnu");
            long debut = BinaryPrimitives.ReadInt64LittleEndian(entete[16..]);
            long longueur = BinaryPrimitives.ReadInt64LittleEndian(entete[24..]);
            long depJson = BinaryPrimitives.ReadInt64LittleEndian(entete[32..]);
            long longJson = BinaryPrimitives.ReadInt64LittleEndian(entete[40..]);

            // Le pied situe l'archive et l'index dans le fichier.
            if (debut <= 0 || debut + longueur > taille || depJson + longJson > taille || longJson > 16 << 20)
                throw new InvalidDataException(
                    "pied de la charge incohérent : fichier d'installation endommagé");

            // Checked above: the archive start is positive, both regions end within taille, and
            // the JSON is at most 16 << 20 = 16,777,216 bytes, which also bounds this allocation.
            var json = new byte[longJson];
            flux.Position = depJson;
            flux.ReadExactly(json);
            var index = JsonSerializer.Deserialize<IndexCharge>(json, ConfigJson.Default.IndexCharge)
                ?? throw new InvalidDataException("index de la charge vide");
            return new ChargeUtile(fichier, index, debut, longueur);
        }
        // A file with no token is not an error; the caller gets null.
        return null;
    }

    /// <summary>Recalcule le SHA-256 de l'archive : le téléchargement a pu être interrompu ou corrompu.</summary>
    public bool VerifierIntegrite(IProgress<double>? progression = null, CancellationToken annulation = default)
    {
        using var flux = new FileStream(Fichier, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        using var sous = new SousFlux(flux, DebutArchive, LongueurArchive);
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Reads in 1 MiB chunks, checks for cancellation once per chunk and reports the fraction
        // read, or 1 for an empty archive.
        var tampon = new byte[1 << 20];
        long lu = 0;
        int n;
        while ((n = sous.Read(tampon, 0, tampon.Length)) > 0)
        {
            annulation.ThrowIfCancellationRequested();
            sha256.AppendData(tampon, 0, n);
            lu += n;
            progression?.Report(LongueurArchive == 0 ? 1 : (double)lu / LongueurArchive);
        }
        // Compares the hex digest with the index value, ignoring case.
        return Convert.ToHexString(sha256.GetHashAndReset()).Equals(Index.Sha256Archive, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reconstitue les fichiers dans <paramref name="destination"/>.
    /// Renvoie les chemins réellement écrits, relatifs à destination.
    /// </summary>
    public List<string> Extraire(string destination, IProgress<(long fait, long total, string fichier)>? progression = null, CancellationToken annulation = default)
    {
        // The root ends with exactly one separator, so the prefix check below rejects sibling
        // folders: for root "C:\App\", the target "C:\App2\x" fails.
        string racine = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(racine);
        var ecrits = new List<string>();

        // Streams are chained: file, archive window, Brotli, tar reader. Entries are decompressed
        // as they are read.
        using var flux = new FileStream(Fichier, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 << 10);
        using var sous = new SousFlux(flux, DebutArchive, LongueurArchive);
        using var brotli = new BrotliStream(sous, CompressionMode.Decompress);
        using var tar = new TarReader(brotli, leaveOpen: false);

        var tampon = new byte[256 << 10];
        long extrait = 0;
        TarEntry? entree;
        while ((entree = tar.GetNextEntry()) is not null)
        {
            annulation.ThrowIfCancellationRequested();
            // Names are normalised to forward slashes with no leading slash, so "/bin\a.dll"
            // becomes "bin/a.dll". These normalised names are the ones returned.
            string chemin = entree.Name.Replace('\\', '/').TrimStart('/');
            if (chemin.Length == 0) continue;

            // GetFullPath resolves ".." segments before the check below. A path resolving outside
            // the root throws and stops the loop, and files already written stay in place.
            string cible = Path.GetFullPath(Path.Combine(racine, chemin.Replace('/', Path.DirectorySeparatorChar)));
            // Défense contre un fichier malveillant : rien ne sort du dossier cible.
            if (!cible.StartsWith(racine, StringComparison.Ordinal)
                && cible.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar != racine)
                throw new InvalidDataException($"chemin interdit dans la charge : {entree.Name}");

            if (entree.EntryType == TarEntryType.Directory)
            {
                Directory.CreateDirectory(cible);
                continue;
            }
            // Apart from directories, only regular files are accepted; links and any other entry
            // type throw.
            if (entree.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile))
                throw new InvalidDataException($"type d'entrée non pris en charge : {entree.Name}");

            // Creates the parent folders even when no directory entry came first.
            Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
            // FileMode.Create overwrites an existing file. An entry without a data stream leaves
            // an empty file.
            using (var sortie = new FileStream(cible, FileMode.Create, FileAccess.Write, FileShare.None, 64 << 10))
                if (entree.DataStream is { } donnees)
                {
                    int n;
                    while ((n = donnees.Read(tampon, 0, tampon.Length)) > 0)
                    { sortie.Write(tampon, 0, n); extrait += n; progression?.Report((extrait, Index.TailleTotale, chemin)); }
                }
            File.SetLastWriteTimeUtc(cible, entree.ModificationTime.UtcDateTime);
            ecrits.Add(chemin);
            // Also reported once per file, so empty files appear in the progress.
            progression?.Report((extrait, Index.TailleTotale, chemin));
        }
        return ecrits;
    }

    /// <summary>
    /// Reproduit le désinstalleur à l'octet près : la base, puis les correctifs,
    /// puis la queue. Sans correctif ni queue, seule la base est écrite, sans
    /// répertoire de sécurité.
    ///
    /// Renvoie false si le hachage obtenu diffère de celui de l'index ; le
    /// désinstalleur est alors réduit à sa base.
    /// </summary>
    public bool EcrireDesinstalleur(string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // FileMode.Create truncates any previous uninstaller at this path.
        using (var ecrit = new FileStream(destination, FileMode.Create, FileAccess.ReadWrite))
        {
            using (var flux = new FileStream(Fichier, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                // The base is the first LongueurBase bytes of the installer file itself.
                using var base_ = new SousFlux(flux, 0, Index.LongueurBase);
                base_.CopyTo(ecrit);
            }
            // Sans correctif ni queue, le désinstalleur s'arrête à sa base et
            // s'écrit non signé.
            if (Index.Correctifs.Count > 0 || Index.Queue is not null)
            {
                // Patches are applied in index order at absolute positions. A later one overwrites
                // an earlier one where they overlap, and a position past the end extends the file.
                foreach (var correctif in Index.Correctifs)
                {
                    ecrit.Position = correctif.Position;
                    ecrit.Write(Convert.FromBase64String(correctif.Donnees));
                }
                // The tail goes after the furthest byte written, whether that is the end of the
                // base or of a patch that extended it.
                ecrit.Position = ecrit.Length;
                if (Index.Queue is not null)
                    ecrit.Write(Convert.FromBase64String(Index.Queue));
            }
            else
                PortableExecutable.EffacerRepertoireSecurite(ecrit, Index.LongueurBase);
        }
        // Without a hash in the index, nothing is checked and the result is true.
        if (Index.Sha256Desinstalleur is null) return true;
        using var fichier = File.OpenRead(destination);
        bool bon = Convert.ToHexString(SHA256.HashData(fichier)).Equals(
            Index.Sha256Desinstalleur, StringComparison.OrdinalIgnoreCase);
        // The read handle is closed first: File.OpenRead shares only reading, so the read-write
        // open below would fail while it is still open.
        if (!bon)
        {
            // Le hachage ne correspond pas : on revient à la base seule, non signée.
            fichier.Dispose();
            using var desinstalleur = new FileStream(destination, FileMode.Open, FileAccess.ReadWrite);
            using (var flux = new FileStream(Fichier, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                using var base_ = new SousFlux(flux, 0, Index.LongueurBase);
                // Truncated and refilled with the base, which drops the patches and tail; the
                // security directory is then cleared, as in the case with no patches.
                desinstalleur.SetLength(0);
                base_.CopyTo(desinstalleur);
            }
            PortableExecutable.EffacerRepertoireSecurite(desinstalleur, Index.LongueurBase);
        }
        // The result reflects the hash check, not whether the fallback to the base was written.
        return bon;
    }
}
