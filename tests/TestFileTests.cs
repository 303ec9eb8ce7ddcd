/*
 * Exercises how test files are composed and stored. Edits go through the UpdateSingle commands,
 * which target offered tags by address and return 0 or -1. The new-test-case flag gates composing,
 * and the composed cases are saved under the file name with spaces turned into underscores, then
 * listed in alltestcases.json. A fresh extension reads the saved files back, and names reaching
 * outside the folder are refused. Most tests begin with StartWithTags so the tag lists exist
 * without an open connection.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Composing, saving, listing, loading and deleting test files.
/// </summary>
public class TestFileTests
{
    /// <summary>
    /// Reads a file the driver wrote beside the test assembly.
    /// </summary>
    private static string Saved(string file)
    {
        return File.ReadAllText(Path.Combine(Host.Dir, file));
    }

    [Fact]
    public void UpdateSingleTags_ChangeTheOfferedTags_AndAnUnofferedNameGivesMinusOne()
    {
        Host.StartWithTags();

        // These mappings return an int in ReadValue, unlike the unsigned ExtensionResult.
        Assert.Equal(0, Host.Send("UpdateSingleInput", Host.Input("MAIN.BSTARTBUTTON", false)).ReadValue);
        Assert.Equal(0, Host.Send("UpdateSingleAnalog", Host.Analog(100, 300, false, true)).ReadValue);
        Assert.Equal(0, Host.Send("UpdateSingleOutput", "{\"output\":\"MAIN.BLAMPRED\",\"matchingstate\":false}").ReadValue);
        var input = JArray.Parse((string)Host.Send("GetInputCase").ReadValue).Single(i => (string)i["input"] == "MAIN.BSTARTBUTTON");
        Assert.False((bool)input["value"]);
        // Host.Input sets no delay, and the offered delay, 2 after connecting, reads 0 after the
        // update.
        Assert.Equal(0, (int)input["delay"]);
        var analog = JArray.Parse((string)Host.Send("GetAnalogCase").ReadValue).Single();
        Assert.Equal(300, (int)analog["values"]["max"]);
        Assert.True((bool)analog["minToMax"]);
        // A name that is not among the offered tags changes nothing and returns -1, the same for
        // all three kinds.
        Assert.Equal(-1, Host.Send("UpdateSingleInput", Host.Input("MAIN.BNONE", true)).ReadValue);
        Assert.Equal(-1, Host.Send("UpdateSingleAnalog", Host.Analog(0, 1, true, false, "MAIN.NNONE")).ReadValue);
        Assert.Equal(-1, Host.Send("UpdateSingleOutput", "{\"output\":\"MAIN.BNONE\",\"matchingstate\":true}").ReadValue);
    }

    [Fact]
    public void NewTestCaseFlag_GatesComposing_AndSettingItClearsTheCases()
    {
        Host.StartWithTags();
        var conveyorCase = Host.Case("conveyor test", "MAIN.BCONVEYORON", new[] { "MAIN.BSTARTBUTTON" });

        // With the flag still false, both composing and saving are refused with -1.
        Assert.Equal(-1, Host.Send("UpdateSingleRootObject", conveyorCase).ReadValue);
        Assert.Equal(-1, Host.Send("SaveSingleFile", conveyorCase).ReadValue);
        Assert.Equal(false, Host.Send("GetNewTestCaseFlag").ReadValue);
        Host.Send("SetNewTestCaseFlag", "true");
        Assert.Equal(true, Host.Send("GetNewTestCaseFlag").ReadValue);
        Assert.Equal(0, Host.Send("UpdateSingleRootObject", conveyorCase).ReadValue);
        // Setting the flag a second time drops the case composed before it, so the save writes an
        // empty array to conveyor_test.json.
        Host.Send("SetNewTestCaseFlag", "true");
        Host.Send("SaveSingleFile", conveyorCase);

        Assert.Equal("[]", Saved("conveyor_test.json"));
    }

    [Fact]
    public void UpdateSingleRootObject_NeedsAnOutput_AndResetsWhenAllListsAreEmpty()
    {
        Host.StartWithTags();
        Host.Send("SetNewTestCaseFlag", "true");

        var noOutput = Host.Send("UpdateSingleRootObject", Host.Case("conveyor test", null, new[] { "MAIN.BSTARTBUTTON" }));
        var allEmpty = Host.Send("UpdateSingleRootObject", Host.Case("conveyor test", null, new string[0]));

        // A case with inputs but no output fails in both ExtensionResult and ReadValue.
        Assert.Equal(1u, noOutput.ExtensionResult);
        Assert.Equal(-1, noOutput.ReadValue);
        // A case with every list empty succeeds with 0 in both.
        Assert.Equal(0u, allEmpty.ExtensionResult);
        Assert.Equal(0, allEmpty.ReadValue);
    }

    [Fact]
    public void SavedCases_AreListedLoadedAndOfferedAgainAfterARestart()
    {
        Host.StartWithTags();
        Host.Send("SetNewTestCaseFlag", "true");
        Host.Send("UpdateSingleRootObject", Host.Case("conveyor test", "MAIN.BCONVEYORON", new[] { "MAIN.BSTARTBUTTON" }, "MAIN.NPRESSURE"));
        // A second root object under the same file name adds a second case instead of replacing
        // the first; only the first case carries the analog.
        Host.Send("UpdateSingleRootObject", Host.Case("conveyor test", "MAIN.BCONVEYORON", new[] { "MAIN.BPARTSENSOR" }));

        // The case sent with the save has no tags; only its file name matters, and the two
        // composed cases are what gets written, in order.
        Assert.Equal(0, Host.Send("SaveSingleFile", Host.Case("conveyor test", null, new string[0])).ReadValue);
        var saved = JArray.Parse(Saved("conveyor_test.json"));
        // The first saved case matches true and the second matches false.
        Assert.Equal(new[] { true, false }, saved.Select(c => (bool)c["matchingoutputs"][0]["matchingstate"]));
        Assert.Equal("MAIN.NPRESSURE", (string)saved[0]["analogdevices"][0]["address"]);
        Assert.Equal("MAIN.BPARTSENSOR", (string)saved[1]["affectedinputs"][0]["input"]);
        // The index keeps the name with its space, not the underscored file name.
        Assert.Equal("[{\"fileName\":\"conveyor test\"}]", Saved("alltestcases.json"));

        // The files are kept this time, and without a new ConnectPLC all six output entries are
        // offered again.
        new ServerExtension.ServerExtension().Init();
        Host.Send("InitExtension");
        Assert.Equal("[{\"fileName\":\"conveyor test\"}]", Host.Send("GetTestCaseFileNames", "").ReadValue);
        Assert.Equal(6, JArray.Parse((string)Host.Send("GetOutputCase").ReadValue).Count);
        // Comparing re-parsed JSON text removes differences in whitespace between the two strings.
        Assert.Equal(saved.ToString(), JArray.Parse((string)Host.Send("GetCurrentTestCases", "conveyor test").ReadValue).ToString());
    }

    [Fact]
    public void GetCurrentTestCases_OfAMissingFileOrAPathOutsideTheFolder_IsEmpty()
    {
        Host.Start();
        // This file sits one folder above the driver's folder.
        File.WriteAllText(Path.Combine(Host.Dir, "..", "outside.json"), "[{\"matchingoutputs\":[]}]");

        Assert.Equal("[]", Host.Send("GetCurrentTestCases", "missing test").ReadValue);
        // A name with ".." reads as empty even though the file exists.
        Assert.Equal("[]", Host.Send("GetCurrentTestCases", "../outside").ReadValue);
    }

    [Fact]
    public void SetCurrentTestFileName_GivesTheNameBackWithoutJson()
    {
        Host.Start();

        // The name sent already has no ".json", and it comes back unchanged.
        Host.Send("SetCurrentTestFileName", "conveyor_test");

        Assert.Equal("conveyor_test", Host.Send("GetCurrentTestFileName").ReadValue);
    }

    [Fact]
    public void DeleteSingleTestFile_RemovesFileAndEntry_AndNamesOutsideTheFolderAreRefused()
    {
        Host.StartWithTags();
        Host.Send("SetNewTestCaseFlag", "true");
        Host.Send("UpdateSingleRootObject", Host.Case("conveyor test", "MAIN.BCONVEYORON", new string[0]));
        Host.Send("SaveSingleFile", Host.Case("conveyor test", null, new string[0]));

        // A name with ".." is refused for saving as well as for deleting.
        Assert.Equal(-1, Host.Send("SaveSingleFile", Host.Case("../conveyor test", null, new string[0])).ReadValue);
        Assert.Equal(-1, Host.Send("DeleteSingleTestFile", "../conveyor test").ReadValue);
        // Deleting by the display name with its space removes both conveyor_test.json and its
        // entry in the index.
        Assert.Equal(0, Host.Send("DeleteSingleTestFile", "conveyor test").ReadValue);
        Assert.False(File.Exists(Path.Combine(Host.Dir, "conveyor_test.json")));
        Assert.Equal("[]", Saved("alltestcases.json"));
    }
}
