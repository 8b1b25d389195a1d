/*
 * Runs the program's Main through reflection inside a private temporary copy of the game tree and
 * checks the results on disk. It reads the saved toc JSON, the config files under Suits, and
 * assets extracted back through ArchiveDirectory. xUnit builds a new instance for each test, so
 * each test starts from an untouched copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using InsomniacArchive;
using Suit_Adder;
using Xunit;

// Main is started as a start would, in a fresh copy of stubs/game; the current directory is one
// for the process, so these tests stay in one class.
public class SuitAdderTests
{
    /// <summary>
    /// This climbs four levels above the test output folder to reach the repository's stubs/game
    /// tree.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../../../../stubs/game");
    /// <summary>
    /// The random name gives each test instance its own folder, so tests cannot see one another's
    /// installs.
    /// </summary>
    private readonly string game = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string arc;

    public SuitAdderTests()
    {
        Copy(Stubs, game);
        arc = game + "/asset_archive/";
        Directory.CreateDirectory(game + "/run");
        // The file holds the path of the copied asset_archive, so every run works on the copy and
        // never on Stubs.
        File.WriteAllText(game + "/run/assetArchiveDir.txt", game + "/asset_archive");
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var dir in Directory.GetDirectories(from))
            Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    private string Start(string lang, params string[] args)
    {
        // The relative lang.txt below, and the InstalledSuits and tmp folders that the tests
        // check, all resolve under run.
        Directory.SetCurrentDirectory(game + "/run");
        // Passing null leaves any lang.txt from an earlier Start in place. This is how the tests
        // exercise the remembered language and the prompt.
        if (lang != null)
            File.WriteAllText("lang.txt", lang);
        var output = new StringWriter();
        Console.SetOut(output);
        // Main is static and non-public, so it needs BindingFlags. Any exception it throws reaches
        // the caller wrapped in TargetInvocationException.
        typeof(SuitAdder).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        return output.ToString();
    }

    private JsonNode Json(string file) => JsonNode.Parse(File.ReadAllText(arc + "Suits/" + file));

    /// <summary>
    /// Each call builds a new ArchiveDirectory, which rereads the toc from disk and resets the
    /// static Toc, so assertions see what was saved.
    /// </summary>
    private string Asset(string path, byte span = 0) => Encoding.UTF8.GetString(new ArchiveDirectory(arc).ExtractFile(path, span));

    [Fact]
    public void DroppedSuitsAreInstalledAndReinstalledWithoutArguments()
    {
        Assert.Contains("Suit Added Succesfully", Start("en", Stubs + "/suits/red.suit", Stubs + "/suits/blue.suit"));
        Assert.Equal("RED-MODEL", Asset("suits/red.model"));
        Assert.Equal("RED-TEXTURE", Asset("suits/red.texture"));
        Assert.Equal("BLUE-MODEL", Asset("suits/blue.model"));
        var assets = JsonNode.Parse(File.ReadAllText(arc + "toc"))["Assets"].AsArray().Count;

        // With no arguments and lang.txt already present, both suits are reinstalled from
        // InstalledSuits.
        Assert.Contains("Suit Added Succesfully", Start(null));
        // The count is unchanged because SetAsset replaces entries that have the same span and id
        // rather than adding new ones.
        Assert.Equal(assets, JsonNode.Parse(File.ReadAllText(arc + "toc"))["Assets"].AsArray().Count);
        Assert.Equal("RED-TEXTURE", Asset("suits/red.texture"));
        var progression = Json("base1");
        var names = progression["TechWebLists"].AsArray().First(l => (string)l["Description"] == "Suits")["TechWebItems"].AsArray().Select(t => (string)t["Name"]);
        Assert.Equal(new[] { "SUIT_classic", "SUIT_red", "SUIT_blue" }, names);
        Assert.Equal(new[] { "SUIT_classic", "SUIT_red", "SUIT_blue" }, progression["UnlockForFree"].AsArray().Select(n => (string)n));
        var loadouts = Json("base2")["ItemLoadoutCategoryList"].AsArray().First(c => (string)c["Category"] == "kVanity")["ItemLoadoutConfigs"].AsArray();
        Assert.Equal(new[] { "classic", "red", "blue" }.Select(id => "configs\\masteritemloadoutlist\\itemloadout_spiderman_" + id + ".config"), loadouts.Select(n => (string)n));
        Assert.Equal("Red Suit", (string)Json("languages/base_en")["SUIT_red"]);
        // The blue suit gives no name, so its id is shown instead.
        Assert.Equal("blue", (string)Json("languages/base_en")["SUIT_blue"]);
        Assert.Equal(new[] { "blue.suit", "red.suit" }, Directory.GetFiles(game + "/run/InstalledSuits").Select(Path.GetFileName).OrderBy(n => n));
        Assert.False(Directory.Exists(game + "/run/tmp"));
        // After two runs, the backup must still equal the untouched original toc.
        Assert.Equal(File.ReadAllText(Stubs + "/asset_archive/toc"), File.ReadAllText(arc + "toc.BAK"));
    }

    [Fact]
    public void NoArgumentsAndNoInstalledSuitsEndsInDragAndDropMessage()
    {
        var e = Assert.Throws<TargetInvocationException>(() => Start("en"));
        Assert.Contains("Drag And Drop", e.InnerException.Message);
    }

    [Fact]
    public void FolderIsInstalledAndAVersionByteReadsTheSameRecords()
    {
        Assert.Contains("Suit Added Succesfully", Start("en", Stubs + "/suits/red"));
        Assert.Equal("RED-TEXTURE", Asset("suits/red.texture"));
        Assert.Equal("Red Suit", (string)Json("languages/base_en")["SUIT_red"]);
        var toc = File.ReadAllText(arc + "toc");

        var info = game + "/suits/red/info.txt";
        // Prepending a version byte and appending one byte adds two bytes. The length becomes 21n
        // + 2, so the reader skips the first byte and reads the same records.
        File.WriteAllBytes(info, new byte[] { 1 }.Concat(File.ReadAllBytes(info)).Concat(new byte[] { 0 }).ToArray());
        Assert.Contains("Suit Added Succesfully", Start("en", game + "/suits/red/"));
        // The toc is byte for byte unchanged, which proves that the shifted records matched the
        // originals.
        Assert.Equal(toc, File.ReadAllText(arc + "toc"));
    }

    [Fact]
    public void FolderWithoutTheGameEndsInErrorAndLeavesTheToc()
    {
        // Without the executable the run must report an error and leave the toc exactly as it was
        // copied.
        File.Delete(game + "/Spider-Man.exe");
        Assert.Contains("There was an Error", Start("en", Stubs + "/suits/red.suit"));
        Assert.Equal(File.ReadAllText(Stubs + "/asset_archive/toc"), File.ReadAllText(arc + "toc"));
    }

    [Fact]
    public void LanguagePromptAsksAgainAndRemembersTheAnswer()
    {
        Console.SetIn(new StringReader("xx\nfr\n"));
        Assert.Contains("Invalid Language", Start(null, Stubs + "/suits/red.suit"));
        Assert.Equal("fr", File.ReadAllText(game + "/run/lang.txt"));
        // French is at index 4 in the language list, so its span is 5.
        var text = JsonNode.Parse(Asset("localization/localization_all.localization", 5));
        Assert.Equal("Costume classique", (string)text["SUIT_classic"]);
        Assert.Equal("Red Suit", (string)text["SUIT_red"]);

        // lang.txt now holds fr, so no prompt appears.
        Assert.DoesNotContain("What Language", Start(null, Stubs + "/suits/blue.suit"));
        Assert.Equal("blue", (string)JsonNode.Parse(Asset("localization/localization_all.localization", 5))["SUIT_blue"]);

        Console.SetIn(new StringReader("fr\n"));
        // An invalid stored language triggers the prompt again, and the new answer overwrites the
        // stored one.
        Assert.Contains("Suit Added Succesfully", Start("xx", Stubs + "/suits/blue.suit"));
        Assert.Equal("fr", File.ReadAllText(game + "/run/lang.txt"));
    }
}
