/*
 * Installs suits passed as zip files: each is kept in InstalledSuits, unpacked under tmp, and
 * handed as a folder to FolderDrag. FolderDrag copies the suit's archive next to the game's
 * archives and lists it and its asset records in the shared ArchiveDirectory.Toc. It then adds the
 * suit's tech web entry, free unlock, vanity loadout and display name to JSON roots held by the
 * class. Only in-memory state and copied files change here, so the toc and those roots must be
 * loaded beforehand, and nothing here writes them back to disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using InsomniacArchive;

namespace Suit_Adder
{
    public static partial class SuitAdder
    {
        private static void SuitDrag(string[] suits)
        {
            foreach (var suit in suits)
            {
                var name = Path.GetFileName(suit);
                // The copy keeps the file's own name, so a later suit with the same file name
                // replaces the earlier one.
                var installed = currDir + "\\InstalledSuits\\" + name;

                // A start with no arguments reinstalls from InstalledSuits, so those are not copied
                // onto themselves.
                if (Path.GetFullPath(suit) != Path.GetFullPath(installed))
                    File.Copy(suit, installed, true);

                // The folder is named after the zip without its extension, so red.suit unpacks to
                // tmp\red. ExtractToDirectory without an overwrite flag throws if a file it would
                // write already exists there.
                var folder = currDir + "\\tmp\\" + Path.GetFileNameWithoutExtension(name);
                ZipFile.ExtractToDirectory(suit, folder);
                // The trailing backslash is needed because FolderDrag appends file names directly
                // onto this string.
                FolderDrag(folder + "\\");
            }
        }

        private static void FolderDrag(string folder)
        {
            var id = File.ReadAllLines(folder + "id.txt")[0].Trim();
            // A suit without name.txt shows its id as its display name.
            var name = File.Exists(folder + "name.txt") ? File.ReadAllLines(folder + "name.txt")[0] : id;

            File.Copy(folder + id + "\\" + id, arcPath + "Suits\\" + id, true);
            // GetChunkMap keeps the chunk map of an archive already listed under this name, or
            // takes one past the highest. AddArchive lists each name only once, so a reinstall
            // reuses the same archive index.
            var archive = ArchiveDirectory.Toc.AddArchive("Suits\\" + id, dir.GetChunkMap("Suits\\" + id));

            // Records of 21 bytes: offset, unused, size, asset id, span. Two bytes over whole records
            // mean that the first byte is a version byte.
            var info = File.ReadAllBytes(folder + "info.txt");
            // For example, 44 bytes are two records plus two, so i starts at 1 and reads records
            // at 1 and 22; at 43, i + 21 exceeds 44 and the loop stops. Trailing bytes of any
            // other remainder are ignored.
            for (var i = info.Length % 21 == 2 ? 1 : 0; i + 21 <= info.Length; i += 21)
                ArchiveDirectory.Toc.SetAsset(info[i + 20], BitConverter.ToUInt64(info, i + 12), archive,
                    BitConverter.ToUInt32(info, i), BitConverter.ToUInt32(info, i + 8));

            var items = progressionConfig.Root["TechWebLists"].AsArray().First(l => (string)l["Description"] == "Suits")["TechWebItems"].AsArray();
            // First throws if no list is described as Suits. The name check keeps a reinstall from
            // adding either the entry or its free unlock a second time.
            if (!items.Any(t => (string)t["Name"] == "SUIT_" + id))
            {
                items.Add(new JsonObject
                {
                    ["Name"] = "SUIT_" + id,
                    ["DisplayName"] = "SUIT_" + id,
                    ["Description"] = "SUIT_" + id,
                    ["Icon"] = "icon_tech_web_suit",
                    ["PreviewImage"] = "ui\\textures\\pause\\character\\suit_" + id + ".texture",
                    ["GivesItems"] = new JsonObject { ["Item"] = "configs\\inventory\\inv_reward_loadout_" + id + ".config" },
                    ["SkillItem"] = "configs\\equipment\\equip_techweb_suit_" + id + ".config",
                    ["UnhideByItem"] = "configs\\equipment\\equip_techweb_suit_" + id + ".config"
                });
                progressionConfig.Root["UnlockForFree"].AsArray().Add("SUIT_" + id);
            }

            var loadouts = itemLoadoutListConfig.Root["ItemLoadoutCategoryList"].AsArray().First(c => (string)c["Category"] == "kVanity")["ItemLoadoutConfigs"].AsArray();
            var loadout = "configs\\masteritemloadoutlist\\itemloadout_spiderman_" + id + ".config";
            // The exact string match keeps a reinstall from listing the loadout twice.
            if (!loadouts.Any(c => (string)c == loadout))
                loadouts.Add(loadout);

            // The name is assigned on every install, so an edited name.txt takes effect when the
            // suit is reinstalled.
            loc.Root["SUIT_" + id] = name;
        }
    }
}
