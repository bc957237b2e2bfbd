/*
 * Reads and clears the security directory (the Authenticode certificate table) of a Windows
 * executable: entry 4 of the optional header's data directories, whose offset is a file offset.
 */
using System.Buffers.Binary;

namespace PelsaVel.Installeur;

/// <summary>Répertoire de sécurité d'un exécutable : position et taille du certificat.</summary>
public readonly record struct RepertoireSecurite(long Offset, long Taille);

public static class PortableExecutable
{
    /// <summary>Position de l'entrée du répertoire de sécurité dans l'en-tête ; null hors PE.</summary>
    private static long? Entree(Stream flux)
    {
        var mz = new byte[64];
        if (flux.Length < mz.Length) return null;
        flux.Position = 0;
        flux.ReadExactly(mz);
        if (mz[0] != 'M' || mz[1] != 'Z') return null;
        long pe = BinaryPrimitives.ReadInt32LittleEndian(mz.AsSpan(0x3C));
        var entete = new byte[26];
        if (pe <= 0 || pe + entete.Length > flux.Length) return null;
        flux.Position = pe;
        flux.ReadExactly(entete);
        if (!entete.AsSpan(0, 4).SequenceEqual("PE\0\0"u8)) return null;
        long optionnel = pe + 24;
        // PE32 (0x10B) : répertoires à +96 ; PE32+ (0x20B) : à +112. Sécurité = 5e répertoire.
        long repertoires = BinaryPrimitives.ReadUInt16LittleEndian(entete.AsSpan(24)) switch
        {
            0x10B => optionnel + 96,
            0x20B => optionnel + 112,
            _ => -1,
        };
        long entree = repertoires + 4 * 8;
        return repertoires < 0 || entree + 8 > flux.Length ? null : entree;
    }

    public static RepertoireSecurite? RepertoireSecurite(Stream flux)
    {
        if (Entree(flux) is not { } entree) return null;
        var r = new byte[8];
        flux.Position = entree;
        flux.ReadExactly(r);
        return new RepertoireSecurite(BinaryPrimitives.ReadUInt32LittleEndian(r),
            BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(4)));
    }

    /// <summary>Met à zéro le répertoire de sécurité quand il est dans les <paramref name="longueur"/> premiers octets.</summary>
    public static void EffacerRepertoireSecurite(Stream flux, long longueur)
    {
        if (Entree(flux) is not { } entree || entree + 8 > longueur) return;
        flux.Position = entree;
        flux.Write(new byte[8]);
    }
}
