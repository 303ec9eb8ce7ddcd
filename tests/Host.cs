/*
 * Plays the HMI server's part toward the extension and reaches the PLC directly over ADS. Send
 * wraps a mapping and value in a Command, runs it through RequestListener.Request in a one-command
 * group, and returns the same object. Tests then read ExtensionResult, ReadValue and ResultString
 * from it. Start and StartWithTags reset the driver's files and bring up a fresh extension. Plc
 * reads or writes symbols with a new client per call, WaitFor polls a condition, and Input, Analog
 * and Case build the driver objects that commands carry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ADSTestDriver;
using Newtonsoft.Json;
using TcHmiSrv.Core;
using TcHmiSrv.Core.Listeners;
using TcHmiSrv.Core.Tools.Management;
using TwinCAT.Ads;
using Xunit;

// The driver writes its files beside its assembly, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does the HMI server's part as the example does, with the sample PLC behind ADS.
/// </summary>
static class Host
{
    public static readonly string AmsNetId = "127.0.0.1.1.1";
    /// <summary>
    /// The three filter strings decide which tags ConnectPLC offers as inputs, outputs and analogs.
    /// Port 851 is the same port PlcClient uses.
    /// </summary>
    public static readonly string Connect = "{\"plcName\":\"PLC1\",\"amsNetID\":\"" + AmsNetId + "\",\"port\":851,\"inputFilter\":\"input\",\"outputFilter\":\"output\",\"analogFilter\":\"analog\"}";
    public static readonly string Dir = AppContext.BaseDirectory;
    public static readonly string SamplePlc = Path.Combine(Dir, "plc.json");

    static Host()
    {
        // The static constructor runs before any member of Host is used, so the variable points at
        // plc.json beside the test assembly before the first Send or Plc call.
        Environment.SetEnvironmentVariable("ADS_PLC_FILE", SamplePlc);
    }

    public static Command Send(string mapping, object value = null)
    {
        // Strings and null pass through unchanged, so tests can send raw JSON or plain text such
        // as "true". Any other object is serialized with Json.NET, so an Affectedinput arrives as
        // a JSON object.
        var command = new Command(mapping, value is string || value == null ? value : JsonConvert.SerializeObject(value));
        RequestListener.Request(new CommandGroup { command });
        return command;
    }

    /// <summary>
    /// A new extension after InitExtension, with none of the driver's files left from before.
    /// </summary>
    public static void Start()
    {
        // These are every file a test can leave behind: the index, the three tag lists, and the
        // two test files the tests save.
        foreach (string file in new[] { "alltestcases.json", "OnlyInputsHMITag.json", "OnlyAnalogsHMITag.json", "OnlyOutputHMITag.json", "conveyor_test.json", "run_test.json" })
        {
            File.Delete(Path.Combine(Dir, file));
        }
        // Init runs on a new instance before InitExtension is sent to it. The Assert makes a
        // failed init stop the test at once.
        new ServerExtension.ServerExtension().Init();
        Assert.Equal(0u, Send("InitExtension").ExtensionResult);
    }

    /// <summary>
    /// Start, then a connect and a disconnect, which leave the tag lists offered and saved.
    /// </summary>
    public static void StartWithTags()
    {
        Start();
        Assert.Equal(0u, Send("ConnectPLC", Connect).ExtensionResult);
        Assert.Equal(0u, Send("DisconnectFromPLC").ExtensionResult);
    }

    public static object Plc(string name, Type type)
    {
        // Each call opens a client, resolves the symbol by name to a handle, and disposes the
        // client afterward. Names here use PLC casing, such as MAIN.bLampRed, while the extension
        // reports upper-case names.
        using (var client = PlcClient())
        {
            return client.ReadAny(client.CreateVariableHandle(name), type);
        }
    }

    public static void Plc(string name, object value)
    {
        using (var client = PlcClient())
        {
            client.WriteAny(client.CreateVariableHandle(name), value);
        }
    }

    private static TcAdsClient PlcClient()
    {
        var client = new TcAdsClient();
        client.Connect(AmsNetId, 851);
        return client;
    }

    public static bool WaitFor(Func<bool> condition, int milliseconds = 3000)
    {
        var watch = Stopwatch.StartNew();
        // Checks every 50 ms. The final check after the loop means a condition that turns true
        // during the last sleep still counts; otherwise the result is false after about the given
        // time.
        while (!condition() && watch.ElapsedMilliseconds < milliseconds)
        {
            Thread.Sleep(50);
        }
        return condition();
    }

    public static Affectedinput Input(string name, bool value, bool ignoreCase = false, bool fault = false, bool alwaysactive = false, bool alwaysinactive = false)
    {
        // The three fault settings go into errorinput; with no named arguments, the input has no
        // fault and neither always flag.
        return new Affectedinput { input = name, value = value, ignoreCase = ignoreCase, errorinput = new Errorinput { state = fault, alwaysactive = alwaysactive, alwaysinactive = alwaysinactive } };
    }

    public static Analogdevice Analog(int min, int max, bool keepmiddle, bool minToMax, string address = "MAIN.NPRESSURE")
    {
        // Every analog gets a duration of 1 and an empty Erroranalog; only the range, the two mode
        // flags and the address vary.
        return new Analogdevice { address = address, values = new Values { min = min, max = max }, duration = 1, keepmiddle = keepmiddle, minToMax = minToMax, erroranalog = new Erroranalog() };
    }

    public static TestFileContent Case(string filename, string output, string[] inputs, string analog = null)
    {
        // A null output or analog gives an empty list rather than a list with a null address. The
        // inputs array must not be null.
        return new TestFileContent
        {
            filename = filename,
            outputs = output == null ? new List<OutputTag>() : new List<OutputTag> { new OutputTag { outputAddress = output } },
            inputs = new List<InputTag>(Array.ConvertAll(inputs, input => new InputTag { inputAddress = input })),
            analogdatas = analog == null ? new List<AnalogTag>() : new List<AnalogTag> { new AnalogTag { analogAddress = analog } }
        };
    }
}
