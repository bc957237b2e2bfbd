// Stand-in for the tool that builds real installers, which is not part of this project.
// It packs a folder into the payload format that GardaDex.Moteur/src/ChargeUtile.cs reads:
// a base (the uninstaller's bytes), a Brotli-compressed tar archive, its JSON index, and the
// 48-byte "NMCHARGE" footer that locates them.
// Usage: dotnet run stubs/Emballer.cs -- <folder> <produit.json> <output> [base file]
using System.Buffers.Binary;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var (dossier, produit, sortie) = (args[0], args[1], args[2]);
var base_ = args.Length > 3 ? File.ReadAllBytes(args[3]) : Encoding.ASCII.GetBytes("NM-BASE-DESINSTALLEUR\n");
var cfg = JsonNode.Parse(File.ReadAllText(produit), documentOptions: new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!;

var archive = new MemoryStream();
long taille = 0;
int nombre = 0;
using (var brotli = new BrotliStream(archive, CompressionLevel.Optimal, leaveOpen: true))
using (var tar = new TarWriter(brotli, TarEntryFormat.Pax, leaveOpen: true))
    foreach (var f in Directory.EnumerateFiles(dossier, "*", SearchOption.AllDirectories).Order())
    {
        tar.WriteEntry(f, Path.GetRelativePath(dossier, f).Replace('\\', '/'));
        taille += new FileInfo(f).Length;
        nombre++;
    }
var octets = archive.ToArray();

var index = new JsonObject
{
    ["produit"] = (string?)cfg["id"],
    ["version"] = (string?)cfg["version"],
    ["nombreFichiers"] = nombre,
    ["tailleTotale"] = taille,
    ["tailleArchive"] = octets.LongLength,
    ["sha256Archive"] = Convert.ToHexString(SHA256.HashData(octets)),
    ["longueurBase"] = base_.LongLength,
    ["sha256Desinstalleur"] = Convert.ToHexString(SHA256.HashData(base_)),
    ["dateFabrication"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
    ["architecture"] = "x64",
};
var json = Encoding.UTF8.GetBytes(index.ToJsonString());

var pied = new byte[48];
Encoding.ASCII.GetBytes("NMCHARGE").CopyTo(pied, 0);
BinaryPrimitives.WriteInt32LittleEndian(pied.AsSpan(8), 1);
BinaryPrimitives.WriteInt64LittleEndian(pied.AsSpan(16), base_.LongLength);
BinaryPrimitives.WriteInt64LittleEndian(pied.AsSpan(24), octets.LongLength);
BinaryPrimitives.WriteInt64LittleEndian(pied.AsSpan(32), base_.LongLength + octets.LongLength);
BinaryPrimitives.WriteInt64LittleEndian(pied.AsSpan(40), json.LongLength);

using var fichier = File.Create(sortie);
fichier.Write(base_);
fichier.Write(octets);
fichier.Write(json);
fichier.Write(pied);
Console.WriteLine($"{sortie} : {nombre} fichiers, archive {octets.Length} octets");
