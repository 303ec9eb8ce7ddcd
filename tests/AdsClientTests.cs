using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ADSTestDriver;
using Xunit;

/// <summary>
/// AdsClient and the driver's reads and writes used directly, and the symbol rules that
/// LoadVariableInfos rests on.
/// </summary>
public class AdsClientTests
{
    [Fact]
    public void AdsClient_ReadsWritesAndSubscribesTagsByName()
    {
        // The tag is true before the subscription, so the first notification must carry true.
        Host.Plc("MAIN.bConveyorOn", true);
        var client = new AdsClient("PLC1", Host.AmsNetId, 851);
        var changes = new BlockingCollection<DataValue>();
        // The handler is attached before Connect so that no change is missed.
        client.DataChange += (sender, change) => changes.Add(change);
        client.Connect();
        try
        {
            client.LoadVariableInfos();

            client.WriteValue("MAIN.bLampRed", true);
            Assert.Equal(true, client.ReadValue("MAIN.bLampRed"));
            VariableInfo text = client.GetVariableInfos(new List<string> { "MAIN.SSTATUSTEXT", "MAIN.NCYCLECOUNT" })[0];
            client.WriteAnyStringValue("PLC1", text.IndexGroup, text.IndexOffset, "hi");
            Assert.Equal("hi", client.ReadValue("MAIN.SSTATUSTEXT"));
            // GetVariableInfos answers by position: a name that LoadVariableInfos did not keep
            // gives null in its place.
            Assert.Equal(new VariableInfo[] { null }, client.GetVariableInfos(new List<string> { "MAIN.NCYCLECOUNT" }));
            // A tag left out by the load can't be read, and the driver reports it with
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => client.ReadValue("MAIN.nCycleCount"));

            client.Subscribe("MAIN.bConveyorOn", 100, true, null);
            DataValue first;
            Assert.True(changes.TryTake(out first, 2000));
            Assert.Equal(true, first.Value);
            Host.Plc("MAIN.bConveyorOn", false);
            DataValue next;
            Assert.True(changes.TryTake(out next, 2000));
            Assert.Equal("MAIN.bConveyorOn", next.Tag);
            Assert.Equal(false, next.Value);
            // The one subscription gives one available tag, with its address upper-cased.
            Assert.Equal("MAIN.BCONVEYORON", client.GetAvailableTags().Single().Address);
        }
        finally
        {
            client.Stop();
        }
        Assert.False(client.IsConnected);
    }

    [Fact]
    public void Driver_ReadsAndWritesTagsByName_OnlyWhileConnected()
    {
        var driver = new ADSTestDriverClass();
        driver.InitDriver();
        object value = null;
        // Before ConnectPLC a write gives ADS_FAILED instead of throwing.
        Assert.Equal(ADSOperationCode.ADS_FAILED, driver.WriteValue("MAIN.bPartSensor", true));

        driver.ConnectPLC("PLC1", Host.AmsNetId);
        try
        {
            Assert.Equal(ADSOperationCode.ADS_SUCCESS, driver.WriteValue("MAIN.NPRESSURE", (short)42));
            Assert.Equal(ADSOperationCode.ADS_SUCCESS, driver.ReadValue("MAIN.NPRESSURE", ref value));
            Assert.Equal((short)42, value);
            Assert.Equal(ADSOperationCode.ADS_FAILED, driver.WriteValue("MAIN.NPRESSURE", 42));
        }
        finally
        {
            driver.DisconnectFromPLC();
        }
    }

    /// <summary>
    /// Tags subscribed as written in the PLC, not upper-cased. The poll reads each one at its own
    /// place in the sum read's reply, a SINT as well, and skips only a STRING, which it cannot read.
    /// </summary>
    [Fact]
    public void Poll_ReadsEachSubscribedTagInStep_PastOneItCannotRead()
    {
        string file = Path.Combine(Host.Dir, "poll-plc.json");
        // The layout packs nLevel at offset 0 (1 byte, -3), sText at 1 (81 bytes, all zero) and
        // bRun at 82 (1 byte).
        File.WriteAllText(file, @"{ ""amsNetId"": ""127.0.0.1.1.1"", ""port"": 853, ""symbols"": [
            { ""name"": ""MAIN.nLevel"", ""type"": ""SINT"", ""comment"": ""output"", ""value"": -3 },
            { ""name"": ""MAIN.sText"", ""type"": ""STRING(80)"", ""comment"": ""output"" },
            { ""name"": ""MAIN.bRun"", ""type"": ""BOOL"", ""comment"": ""output"", ""value"": true } ] }");
        Environment.SetEnvironmentVariable("ADS_PLC_FILE", file);
        // Port 853 matches only this file, so the client gets a PLC of its own.
        var client = new AdsClient("PLC1", Host.AmsNetId, 853);
        var changes = new BlockingCollection<DataValue>();
        client.DataChange += (sender, change) => changes.Add(change);
        try
        {
            client.Connect();
            client.LoadVariableInfos();

            foreach (string tag in new[] { "MAIN.nLevel", "MAIN.sText", "MAIN.bRun" })
            {
                // Each tag is subscribed with cycle 0. In the sum read's reply, three error codes
                // take bytes 0 to 11, then -3 sits at byte 12, the string at 13 to 93 and bRun at
                // 94.
                client.Subscribe(tag, 0, false, null);
            }

            // Exactly two changes arrive: the STRING is skipped, and bRun is still read at its own
            // place.
            Assert.True(Host.WaitFor(() => changes.Count == 2));
            // Sorted, because the order of arrival is not fixed.
            Assert.Equal(new[] { "MAIN.bRun = True", "MAIN.nLevel = -3" }, changes.Select(c => c.Tag + " = " + c.Value).OrderBy(c => c));
        }
        finally
        {
            client.Stop();
            Environment.SetEnvironmentVariable("ADS_PLC_FILE", Host.SamplePlc);
        }
    }

    [Fact]
    public void LoadVariableInfos_FiltersCommentsIgnoringCase_LeavesPointersOut_AndCountsArrayElements()
    {
        string file = Path.Combine(Host.Dir, "rules-plc.json");
        // ARRAY [1..4] OF INT holds 4 - 1 + 1 = 4 elements of 2 bytes each.
        File.WriteAllText(file, @"{ ""amsNetId"": ""127.0.0.1.1.1"", ""port"": 852, ""symbols"": [
            { ""name"": ""MAIN.aLevels"", ""type"": ""ARRAY [1..4] OF INT"", ""comment"": ""Analog levels"" },
            { ""name"": ""MAIN.pMotor"", ""type"": ""POINTER TO INT"", ""comment"": ""output"" },
            { ""name"": ""MAIN.stDrive"", ""type"": ""ST_Drive"", ""comment"": ""drive OUTPUTS"", ""subSymbols"": [
                { ""name"": ""bRun"", ""type"": ""BOOL"", ""comment"": ""Input run"" },
                { ""name"": ""pSpeed"", ""type"": ""POINTER TO INT"", ""comment"": ""input"" } ] },
            { ""name"": ""MAIN.nOther"", ""type"": ""INT"", ""comment"": ""nothing"" },
            { ""name"": ""MAIN.nNoComment"", ""type"": ""INT"" } ] }");
        Environment.SetEnvironmentVariable("ADS_PLC_FILE", file);
        var client = new AdsClient("PLC1", Host.AmsNetId, 852);
        try
        {
            client.Connect();

            List<VariableInfo> infos = client.LoadVariableInfos();

            // Both pointers, the top-level one and the one inside the struct, are left out, as are
            // the tags whose comments are "nothing" or missing. The struct and its BOOL are each
            // kept, and all names are upper-cased.
            Assert.Equal(new[] { "MAIN.ALEVELS", "MAIN.STDRIVE", "MAIN.STDRIVE.BRUN" }, infos.Select(i => i.Name).OrderBy(n => n));
            Assert.Equal(4, infos.Single(i => i.Name == "MAIN.ALEVELS").ArraySize);
        }
        finally
        {
            client.Stop();
            Environment.SetEnvironmentVariable("ADS_PLC_FILE", Host.SamplePlc);
        }
    }
}
