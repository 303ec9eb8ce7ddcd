/*
 * Drives the extension through Host.Send and checks what each command leaves behind. InitExtension
 * writes an empty index and a log config. ConnectPLC sorts the PLC tags into offered outputs,
 * inputs and analogs, and saves each list to a file. The connection status follows connect and
 * disconnect. A connect that gets no answer offers nothing, and unknown or throwing commands
 * report failure with an error text. Every test begins with Host.Start, and tests that connect
 * disconnect in a finally block, so the connection closes even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The extension's start, connection and offered tags.
/// </summary>
public class ExtensionTests
{
    [Fact]
    public void InitExtension_WritesAnEmptyIndexAndSetsUpTheLog()
    {
        Host.Start();

        Assert.Equal("[]", File.ReadAllText(Path.Combine(Host.Dir, "alltestcases.json")));
        Assert.True(File.Exists(Path.Combine(Host.Dir, "log4net.config")));
        // Start has already sent InitExtension once, so this is a second call on the same
        // instance; its read value is 0.
        Assert.Equal(0u, Host.Send("InitExtension").ReadValue);
    }

    [Fact]
    public void ConnectPLC_OffersAndSavesTheTagsWhoseCommentHoldsAFilter()
    {
        Host.Start();
        try
        {
            var connect = Host.Send("ConnectPLC", Host.Connect);

            Assert.Equal(0u, connect.ExtensionResult);
            var outputs = JArray.Parse((string)Host.Send("GetOutputCase").ReadValue);
            // Each output tag is offered twice, once per matching state, so three tags give six
            // entries. Sorting makes the check independent of the order of the list.
            Assert.Equal(new[] { "MAIN.BCONVEYORON:False", "MAIN.BCONVEYORON:True", "MAIN.BLAMPRED:False", "MAIN.BLAMPRED:True", "MAIN.SSTATUSTEXT:False", "MAIN.SSTATUSTEXT:True" },
                outputs.Select(o => o["output"] + ":" + o["matchingstate"]).OrderBy(o => o));
            var inputs = JArray.Parse((string)Host.Send("GetInputCase").ReadValue);
            Assert.Equal(new[] { "MAIN.BPARTSENSOR", "MAIN.BSTARTBUTTON" }, inputs.Select(i => (string)i["input"]).OrderBy(i => i));
            // Inputs are offered with a delay of 2 until an update changes it.
            Assert.All(inputs, i => Assert.Equal(2, (int)i["delay"]));
            var analog = JArray.Parse((string)Host.Send("GetAnalogCase").ReadValue).Single();
            Assert.Equal("MAIN.NPRESSURE", (string)analog["address"]);
            Assert.Equal(1, (int)analog["analogDataType"]);
            Assert.True((bool)analog["keepmiddle"]);
            // The saved files hold the same counts as the offered lists: 6 outputs, 2 inputs and 1
            // analog.
            Assert.Equal(6, JArray.Parse(File.ReadAllText(Path.Combine(Host.Dir, "OnlyOutputHMITag.json"))).Count);
            Assert.Equal(2, JArray.Parse(File.ReadAllText(Path.Combine(Host.Dir, "OnlyInputsHMITag.json"))).Count);
            Assert.Single(JArray.Parse(File.ReadAllText(Path.Combine(Host.Dir, "OnlyAnalogsHMITag.json"))));
        }
        finally
        {
            Host.Send("DisconnectFromPLC");
        }
    }

    [Fact]
    public void GetConnectionStatus_IsTrueWhileConnected_AndFalseAfterDisconnectFromPLC()
    {
        Host.Start();
        Assert.Equal(false, Host.Send("GetConnectionStatus").ReadValue);
        Host.Send("ConnectPLC", Host.Connect);

        Assert.Equal(true, Host.Send("GetConnectionStatus").ReadValue);
        Assert.Equal(0u, Host.Send("DisconnectFromPLC").ExtensionResult);
        Assert.Equal(false, Host.Send("GetConnectionStatus").ReadValue);
    }

    [Fact]
    public void ConnectPLC_ToAnAddressWhereNoPlcAnswers_Fails()
    {
        Host.Start();
        try
        {
            // Only the AMS Net ID inside the connect JSON changes; the port and filters stay as in
            // Host.Connect.
            var connect = Host.Send("ConnectPLC", Host.Connect.Replace(Host.AmsNetId, "127.0.0.2.1.1"));

            Assert.Equal(1u, connect.ExtensionResult);
            // After the failed connect the output list is the literal string "[]".
            Assert.Equal("[]", Host.Send("GetOutputCase").ReadValue);
        }
        finally
        {
            Host.Send("DisconnectFromPLC");
        }
    }

    [Fact]
    public void UnknownMappingsAndThrowingCommands_Fail()
    {
        Host.Start();

        var unknown = Host.Send("ReadEverything");
        // The plain string passes through Send without serialization, so the extension's JSON
        // parse throws and the exception's type name shows up in ResultString.
        var throwing = Host.Send("UpdateSingleInput", "not json");

        Assert.Equal(1u, unknown.ExtensionResult);
        Assert.Contains("Unknown command", unknown.ResultString);
        Assert.Equal(1u, throwing.ExtensionResult);
        Assert.Contains("JsonReaderException", throwing.ResultString);
    }
}
