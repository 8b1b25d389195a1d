// Stand-in for the InsomniacArchive library, which no registry serves: the game's toc and its
// assets are kept as JSON here, with only the members that SuitAdder calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using InsomniacArchive.FileTypes;
using InsomniacArchive.FileTypes.TocFile;

namespace InsomniacArchive
{
    public class ArchiveDirectory
    {
        public static TocFile Toc;
        private readonly string path;

        public ArchiveDirectory(string path)
        {
            this.path = path;
            Toc = JsonSerializer.Deserialize<TocFile>(File.ReadAllText(Path.Combine(path, "toc")));
        }

        // An asset's id is the FNV-1a hash of its path in lower case, '\' and '/' alike.
        public static ulong Hash(string assetPath)
        {
            var hash = 14695981039346656037;
            foreach (var c in assetPath.ToLowerInvariant().Replace('\\', '/'))
                hash = (hash ^ c) * 1099511628211;
            return hash;
        }

        public byte[] ExtractFile(string assetPath, byte span = 0)
        {
            var id = Hash(assetPath);
            var asset = Toc.Assets.First(a => a.Span == span && a.Id == id);
            var archive = Path.Combine(path, Toc.archiveFileArray[asset.Archive].FileName);
            return File.ReadAllBytes(archive).Skip((int)asset.Offset).Take((int)asset.Size).ToArray();
        }

        public int GetChunkMap(string archiveName)
        {
            var archive = Toc.archiveFileArray.Find(a => a.FileName == archiveName);
            return archive?.ChunkMap ?? Toc.archiveFileArray.Max(a => a.ChunkMap) + 1;
        }

        public void AppendDatFile(string assetPath, string archiveName, DatFile file, int chunkMap, byte span)
        {
            var bytes = Encoding.UTF8.GetBytes(file.Root.ToJsonString());
            File.WriteAllBytes(Path.Combine(path, archiveName), bytes);
            Toc.SetAsset(span, Hash(assetPath), Toc.AddArchive(archiveName, chunkMap), 0, (uint)bytes.Length);
        }
    }
}

namespace InsomniacArchive.FileTypes
{
    public class DatFile
    {
        public JsonNode Root;

        public void LoadFile(string path, bool unused) => LoadBytes(File.ReadAllBytes(path));

        public void LoadBytes(byte[] bytes) => Root = JsonNode.Parse(bytes);
    }

    public class ConfigFile : DatFile
    {
    }

    public class LocalizationFile : DatFile
    {
        // The language codes of SuitAdder's prompt; each language's span is its place here plus one.
        public static readonly string[] Languages =
        {
            "en", "dk", "nl", "fi", "fr", "de", "it", "ja", "ko", "no", "pl",
            "pt", "ru", "es", "sv", "br", "ar", "la", "zh", "cs", "hu", "el"
        };

        // A localization file names its own language, so a copy loaded from a file keeps its span.
        public byte LanguageGroup => (byte)(Array.IndexOf(Languages, (string)Root["Language"]) + 1);

        public void LoadLanguage(ArchiveDirectory dir, string lang)
        {
            if (!Languages.Contains(lang))
                throw new ArgumentException("Unknown language: " + lang);
            LoadBytes(dir.ExtractFile("localization/localization_all.localization", (byte)(Array.IndexOf(Languages, lang) + 1)));
        }
    }
}

namespace InsomniacArchive.FileTypes.TocFile
{
    public class ArchiveFile
    {
        public string FileName { get; set; }
        public int ChunkMap { get; set; }
    }

    public class AssetEntry
    {
        public byte Span { get; set; }
        public ulong Id { get; set; }
        public int Archive { get; set; }
        public uint Offset { get; set; }
        public uint Size { get; set; }
    }

    public class TocFile
    {
        public List<ArchiveFile> archiveFileArray { get; set; }
        public List<AssetEntry> Assets { get; set; }

        public void SaveFile(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this));

        // Lists an archive once and returns its index.
        public int AddArchive(string fileName, int chunkMap)
        {
            if (!archiveFileArray.Any(a => a.FileName == fileName))
                archiveFileArray.Add(new ArchiveFile { FileName = fileName, ChunkMap = chunkMap });
            return archiveFileArray.FindIndex(a => a.FileName == fileName);
        }

        // An asset already listed under this span and id is moved, not listed twice.
        public void SetAsset(byte span, ulong id, int archive, uint offset, uint size)
        {
            Assets.RemoveAll(a => a.Span == span && a.Id == id);
            Assets.Add(new AssetEntry { Span = span, Id = id, Archive = archive, Offset = offset, Size = size });
        }
    }
}
