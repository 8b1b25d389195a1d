/*
 * Installs suit packages into a game's asset archive. Main loads four config files and one
 * localization file into shared static fields, hands the dropped paths to SuitDrag or FolderDrag
 * to edit them, then writes each one back as an archive entry under Suits and saves the table of
 * contents. The asset_archive location is remembered in assetArchiveDir.txt, and toc is backed up
 * once. Earlier Suits\base copies are preferred over the original configs, so repeated runs build
 * on earlier additions. A hidden scratch tmp folder is created first and deleted in the finally
 * block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using InsomniacArchive;
using InsomniacArchive.FileTypes;
using InsomniacArchive.FileTypes.TocFile;

namespace Suit_Adder
{
    public static partial class SuitAdder
    {
        /// <summary>
        /// These shared working copies are edited by the drag handlers. Each one is filled from a
        /// saved Suits\baseN file when the table lists that name, and otherwise from the original
        /// config inside the archive.
        /// </summary>
        private static ConfigFile progressionConfig = new ConfigFile();
        private static ConfigFile itemLoadoutListConfig = new ConfigFile();
        private static ConfigFile vanityListConfig = new ConfigFile();
        private static ConfigFile vanityListLaunchConfig = new ConfigFile();
        private static LocalizationFile loc = new LocalizationFile();

        private static string currDir;
        private static ArchiveDirectory dir;
        private static DirectoryInfo tmpDir;
        private static string arcPath;

        [STAThread]
        private static void Main(string[] args)
        {
            Console.WriteLine("The Tool made by Jordan Pike\n");
            currDir = Directory.GetCurrentDirectory();

            // Paths are built by joining strings with backslashes, so every path here assumes
            // Windows separators.
            var instSuits = new DirectoryInfo(currDir + "\\InstalledSuits");
            if (!instSuits.Exists)
                instSuits.Create();

            // When no arguments are given, every .suit file in InstalledSuits is processed, so
            // launching without a drop reinstalls the stored suits.
            if (args.Length == 0)
                args = instSuits.GetFiles("*.suit").Select(f => f.DirectoryName + "\\" + f.Name).ToArray();

            // This throw sits outside the try, so neither the error prompt nor the tmp cleanup
            // runs for it.
            if (args.Length == 0)
                throw new Exception("What Part Of Drag And Drop Suits On the Tool You Didn't Understand?");

            try
            {
                tmpDir = new DirectoryInfo(currDir + "\\tmp");

                // A leftover tmp folder from an earlier run is wiped here, and a fresh one is
                // created further down.
                if (tmpDir.Exists)
                    tmpDir.Delete(true);

                try
                {
                    // Any failure to read the remembered path opens the folder picker, and the
                    // choice is saved for later runs.
                    arcPath = File.ReadAllText(currDir + "\\assetArchiveDir.txt");
                }
                catch
                {
                    var filePath = "";
                    using (var fbd = new FolderBrowserDialog())
                    {
                        fbd.RootFolder = Environment.SpecialFolder.Desktop;
                        fbd.Description = "Select the asset_archive folder in the game files";

                        // The dialog keeps reopening until the chosen path ends with
                        // asset_archive; pressing cancel leaves filePath unchanged, so it just
                        // asks again.
                        while (!filePath.EndsWith("asset_archive"))
                            if (fbd.ShowDialog() == DialogResult.OK)
                                filePath = fbd.SelectedPath;
                    }

                    File.WriteAllText(currDir + "\\assetArchiveDir.txt", filePath);
                    arcPath = filePath;
                }

                // Later paths are joined by plain concatenation, so a trailing backslash is
                // needed. For example, D:\g\asset_archive becomes D:\g\asset_archive\ and toc then
                // resolves to D:\g\asset_archive\toc. An empty remembered path makes this index
                // throw, which the outer catch reports.
                if (arcPath[^1] != '\\')
                    arcPath += "\\";

                // The folder is accepted only if the game executable sits one level above it.
                if (!File.Exists(Path.GetFullPath(Path.Combine(arcPath, "..\\Spider-Man.exe"))))
                    throw new Exception("The asset_archive folder is not valid or does not belong to Spider-Man Remastered");

                // The backup is made only once, so it keeps the toc from the first run.
                if (!File.Exists(arcPath + "toc.BAK"))
                    File.Copy(arcPath + "toc", arcPath + "toc.BAK");

                if (!Directory.Exists(arcPath + "Suits"))
                    Directory.CreateDirectory(arcPath + "Suits");

                // The static ArchiveDirectory.Toc is consulted only after this construction, so it
                // must come before the lookups below.
                dir = new ArchiveDirectory(arcPath);

                tmpDir.Create();
                if ((tmpDir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    tmpDir.Attributes |= FileAttributes.Hidden;

                // If a Suits\base1 entry exists, the copy edited on an earlier run is loaded from
                // disk; otherwise the original bytes are extracted from the archive. The next
                // three blocks repeat this pattern for base2 to base4.
                if (ArchiveDirectory.Toc.archiveFileArray.Select(a => a.FileName).Contains("Suits\\base1"))
                    progressionConfig.LoadFile(arcPath + "Suits\\base1", false);
                else
                    progressionConfig.LoadBytes(dir.ExtractFile("configs/system/system_progression.config"));

                if (ArchiveDirectory.Toc.archiveFileArray.Select(a => a.FileName).Contains("Suits\\base2"))
                    itemLoadoutListConfig.LoadFile(arcPath + "Suits\\base2", false);
                else
                    itemLoadoutListConfig.LoadBytes(dir.ExtractFile("configs/masteritemloadoutlist/masteritemloadoutlist.config"));

                if (ArchiveDirectory.Toc.archiveFileArray.Select(a => a.FileName).Contains("Suits\\base3"))
                    vanityListConfig.LoadFile(arcPath + "Suits\\base3", false);
                else
                    vanityListConfig.LoadBytes(dir.ExtractFile("configs/vanitymasterlist/vanitymasterlist.config"));

                if (ArchiveDirectory.Toc.archiveFileArray.Select(a => a.FileName).Contains("Suits\\base4"))
                    vanityListLaunchConfig.LoadFile(arcPath + "Suits\\base4", false);
                else
                    vanityListLaunchConfig.LoadBytes(dir.ExtractFile("configs/vanitymasterlist/vanitymasterlistlaunch.config"));

                var languagesDir = new DirectoryInfo(arcPath + "Suits\\languages");
                if (!languagesDir.Exists)
                    languagesDir.Create();

                // lang is declared outside the try because the output entry below is named base_
                // plus lang.
                string lang = null;
                try
                {
                    // This is a relative path, resolved against the current directory, which is
                    // also what currDir holds.
                    lang = File.ReadAllText("lang.txt");
                    if (ArchiveDirectory.Toc.archiveFileArray.Select(a => a.FileName).Contains("Suits\\languages\\base_" + lang))
                        loc.LoadFile(arcPath + "Suits\\languages\\base_" + lang, false);
                    else
                        loc.LoadLanguage(dir, lang);
                }
                catch
                {
                    // Keeps asking until a language loads; the answer is saved to lang.txt only
                    // after a successful load, so a bad entry is never remembered. A remembered
                    // language that fails to load is asked again.
                    lang = null;
                    while (lang == null)
                    {
                        Console.WriteLine(
                            "What Language are you playing the game on? Please type the abbrevations on the right \n English - en \n Dannish - dk \n Dutch - nl \n Finnish - fi \n French - fr \n German - de \n Italian - it \n Japanese - ja \n Korean - ko \n Norwegian - no \n Polish - pl \n Portuguese - pt \n Russian - ru \n Latin America Spanish - es \n Swedish - sv \n Portugese - br \n English with Arabic Voice - ar \n Spanish - la \n Traditional Chinese - zh \n Czech - cs \n Hungarian - hu \n Greek - el \n");
                        lang = Console.ReadLine();

                        try
                        {
                            if (ArchiveDirectory.Toc.archiveFileArray.Select(a => a.FileName).Contains("Suits\\languages\\base_" + lang))
                                loc.LoadFile(arcPath + "Suits\\languages\\base_" + lang, false);
                            else
                                loc.LoadLanguage(dir, lang);

                            File.WriteAllText("lang.txt", lang);
                        }
                        catch
                        {
                            Console.WriteLine("Invalid Language");
                            lang = null;
                        }
                    }
                }

                // Only the first argument decides the mode. If it ends in .suit, all arguments go
                // to SuitDrag; otherwise only args[0] is treated as a folder.
                if (args[0].EndsWith(".suit"))
                    SuitDrag(args);
                else
                {
                    // The separator appended matches the style the path already uses; a path
                    // containing neither kind of separator gets none.
                    if (!args[0].EndsWith("/") && args[0].Contains("/"))
                        args[0] += "/";

                    if (!args[0].EndsWith("\\") && args[0].Contains("\\"))
                        args[0] += "\\";

                    FolderDrag(args[0]);
                }

                try
                {
                    // Any failure to delete the old file is ignored, so writing the entry still
                    // goes ahead.
                    File.Delete(arcPath + "Suits\\base1");
                }
                catch
                {
                }

                // The edited config is written as the entry Suits\base1, reusing that name's chunk
                // map. Every config passes 0 as the last argument, while the localization entry
                // passes loc.LanguageGroup.
                dir.AppendDatFile("configs\\system\\system_progression.config", "Suits\\base1", progressionConfig, dir.GetChunkMap("Suits\\base1"), 0);

                try
                {
                    File.Delete(arcPath + "Suits\\base2");
                }
                catch
                {
                }

                dir.AppendDatFile("configs\\masteritemloadoutlist\\masteritemloadoutlist.config", "Suits\\base2", itemLoadoutListConfig, dir.GetChunkMap("Suits\\base2"), 0);

                try
                {
                    File.Delete(arcPath + "Suits\\base3");
                }
                catch
                {
                }

                dir.AppendDatFile("configs\\vanitymasterlist\\vanitymasterlist.config", "Suits\\base3", vanityListConfig, dir.GetChunkMap("Suits\\base3"), 0);

                try
                {
                    File.Delete(arcPath + "Suits\\base4");
                }
                catch
                {
                }

                dir.AppendDatFile("configs\\vanitymasterlist\\vanitymasterlistlaunch.config", "Suits\\base4", vanityListLaunchConfig, dir.GetChunkMap("Suits\\base4"), 0);

                try
                {
                    File.Delete(arcPath + "Suits\\languages\\base_" + lang);
                }
                catch
                {
                }

                // The entry name includes the language, so each language keeps its own saved base
                // localization.
                dir.AppendDatFile("localization\\localization_all.localization", "Suits\\languages\\base_" + lang, loc, dir.GetChunkMap("Suits\\languages\\base_" + lang), loc.LanguageGroup);

                // The table is saved last, after all five entries have been appended, so it lists
                // all of them.
                ArchiveDirectory.Toc.SaveFile(arcPath + "toc");

                Console.WriteLine("Suit Added Succesfully \n\nPress a key to exit...");
                Console.ReadKey();
                return;
            }
            catch (Exception e)
            {
                // Any exception raised inside the try, including the validation throws above, is
                // printed with its full text before the finally block deletes tmp.
                Console.WriteLine("There was an Error \n\n" + e + "\n\nPress a key to exit...");
                Console.ReadKey();
                return;
            }
            finally
            {
                // The scratch folder is removed after both success and error.
                if (Directory.Exists(currDir + "\\tmp"))
                    Directory.Delete(currDir + "\\tmp", true);
            }
        }
    }
}
