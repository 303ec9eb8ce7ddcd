/*
 * Runs saved cases against the PLC over ADS. LoadCases resets MAIN.bLampRed, connects, and
 * composes each TestCase as a root object of "run test" watching MAIN.BLAMPRED. Before each root
 * object it sends that case's input and analog updates. It then saves and loads the file, leaving
 * the connection open. The tests toggle the lamp with Host.Plc and check the written inputs and
 * pressure, either by reading them back or from the console trace. A finally block disconnects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// The test run: a watched output reaching a loaded case's state writes the case's inputs and
/// drives its analog values, once the test is started.
/// </summary>
public class TestRunTests
{
    /// <summary>
    /// Connects, saves the cases as "run test" and loads them. The first case reacts to
    /// MAIN.BLAMPRED becoming true, the second to it becoming false.
    /// </summary>
    private static void LoadCases(params TestCase[] cases)
    {
        // The lamp is false before Start, so the poll first reports false and a later write of
        // true is a change.
        Host.Plc("MAIN.bLampRed", false);
        Host.Start();
        Host.Send("ConnectPLC", Host.Connect);
        Host.Send("SetNewTestCaseFlag", "true");
        foreach (TestCase testCase in cases)
        {
            foreach (var input in testCase.Inputs)
            {
                Host.Send("UpdateSingleInput", input);
            }
            if (testCase.Analog != null)
            {
                Host.Send("UpdateSingleAnalog", testCase.Analog);
            }
            var inputs = testCase.Inputs.ConvertAll(input => input.input).ToArray();
            // The analog address is added only when the case has an analog, matching the update
            // sent just above.
            Host.Send("UpdateSingleRootObject", Host.Case("run test", "MAIN.BLAMPRED", inputs, testCase.Analog == null ? null : "MAIN.NPRESSURE"));
        }
        // Saves the composed cases; the save's own case has no tags.
        Host.Send("SaveSingleFile", Host.Case("run test", null, new string[0]));
        Host.Send("GetCurrentTestCases", "run test");
        // Lets the poll report the outputs' first values before a test changes them.
        Thread.Sleep(700);
    }

    /// <summary>
    /// Holds one case's input updates and its optional analog.
    /// </summary>
    private class TestCase
    {
        public List<ADSTestDriver.Affectedinput> Inputs = new List<ADSTestDriver.Affectedinput>();
        public ADSTestDriver.Analogdevice Analog;
    }

    [Fact]
    public void AnOutputReachingTheCaseState_WritesTheInput_OnlyOnceTheTestIsStarted()
    {
        Host.Plc("MAIN.bStartButton", false);
        var testCase = new TestCase();
        testCase.Inputs.Add(Host.Input("MAIN.BSTARTBUTTON", true));
        LoadCases(testCase);
        try
        {
            Host.Plc("MAIN.bLampRed", true);
            // Before SetCurrentTestFileName the lamp turning true writes nothing, so the button
            // stays false for the full 1.5 s.
            Assert.False(Host.WaitFor(() => (bool)Host.Plc("MAIN.bStartButton", typeof(bool)), 1500));

            Host.Plc("MAIN.bLampRed", false);
            Host.Send("SetCurrentTestFileName", "run test");
            Thread.Sleep(700);
            // The 700 ms wait lets the poll see false again after the test starts, so this write
            // of true is a new change.
            Host.Plc("MAIN.bLampRed", true);

            Assert.True(Host.WaitFor(() => (bool)Host.Plc("MAIN.bStartButton", typeof(bool))));
        }
        finally
        {
            Host.Send("DisconnectFromPLC");
        }
    }

    [Fact]
    public void TheRun_WritesFaultValues_SkipsIgnoredInputs_AndDrivesTheAnalogModes()
    {
        Host.Plc("MAIN.bStartButton", false);
        Host.Plc("MAIN.bPartSensor", false);
        // nPressure is written and read as a short.
        Host.Plc("MAIN.nPressure", (short)0);
        var lampOn = new TestCase { Analog = Host.Analog(1000, 2000, true, false) };
        // With the fault and alwaysactive set, the button is expected to turn true even though the
        // input's value is false.
        lampOn.Inputs.Add(Host.Input("MAIN.BSTARTBUTTON", false, fault: true, alwaysactive: true));
        // With ignoreCase set, this input is never written, so the part sensor stays false.
        lampOn.Inputs.Add(Host.Input("MAIN.BPARTSENSOR", true, ignoreCase: true));
        var lampOff = new TestCase { Analog = Host.Analog(100, 300, false, true) };
        lampOff.Inputs.Add(Host.Input("MAIN.BSTARTBUTTON", true, fault: true, alwaysinactive: true));
        LoadCases(lampOn, lampOff);
        Host.Send("SetCurrentTestFileName", "run test");
        TextWriter console = Console.Out;
        try
        {
            Host.Plc("MAIN.bLampRed", true);

            Assert.True(Host.WaitFor(() => (bool)Host.Plc("MAIN.bStartButton", typeof(bool))));
            // 1500 is the middle of 1000 to 2000, the value reached with keepmiddle set.
            Assert.True(Host.WaitFor(() => (short)Host.Plc("MAIN.nPressure", typeof(short)) == 1500));
            Thread.Sleep(1500);
            Assert.False((bool)Host.Plc("MAIN.bPartSensor", typeof(bool)));

            // The stand-in PLC prints every write; Console.Out locks itself while it writes.
            var trace = new StringWriter();
            Console.SetOut(trace);
            // Reading under the lock keeps the text from changing mid-read. Removing carriage
            // returns lets the expected lines use "\n" alone.
            Func<string> written = () => { lock (Console.Out) { return trace.ToString().Replace("\r", ""); } };
            Host.Plc("MAIN.bLampRed", false);
            // The lamp turning false triggers the second case: alwaysinactive writes False, and
            // minToMax steps the pressure 100, 200, 300.
            Assert.True(Host.WaitFor(() => written().Contains("MAIN.nPressure = 300")));
            Assert.Contains("MAIN.bStartButton = False", written());
            Assert.Contains("PLC MAIN.nPressure = 100\nPLC MAIN.nPressure = 200\nPLC MAIN.nPressure = 300\n", written());
        }
        finally
        {
            // Console output is restored before disconnecting, even when an assertion fails.
            Console.SetOut(console);
            Host.Send("DisconnectFromPLC");
        }
    }
}
