/*
 * Handles HMI server requests for this extension's symbols by mapping each command's name onto a
 * call on a shared ADSTestDriverClass instance. Init subscribes OnRequest to the request listener,
 * and OnRequest then walks every command in a request, switching on its Mapping. Most payloads
 * travel as JSON strings: writes are deserialized into driver types, and read results are
 * serialized back into ReadValue. The driver is created only by the "InitExtension" command, so
 * until a client sends it, every command guarded by a driver check is left without a result of its
 * own. PLCInfo is the JSON shape that "ConnectPLC" expects in its write value.
 */
using ADSTestDriver;
using log4net;
using Newtonsoft.Json;
using System;
using System.Reflection;
using TcHmiSrv.Core;
using TcHmiSrv.Core.General;
using TcHmiSrv.Core.Listeners;
using TcHmiSrv.Core.Tools.Management;

namespace ServerExtension
{
    /// <summary>
    /// JSON payload for the "ConnectPLC" command. Newtonsoft matches property names
    /// case-insensitively by default when deserializing, so a client may send "PlcName" or
    /// "plcName".
    /// </summary>
    public class PLCInfo
    {
        /// <summary>
        /// Passed unchanged as the port argument of ConnectPLC. A JSON value that cannot be read as
        /// an int makes deserialization throw, and the command is then reported as failed.
        /// </summary>
        public int port { get; set; }
        public string plcName { get; set; }
        public string amsNetID { get; set; }
        /// <summary>
        /// The three filter strings are forwarded to the driver as given; nothing in this class
        /// checks or interprets them.
        /// </summary>
        public string inputFilter { get; set; }
        public string outputFilter { get; set; }
        public string analogFilter { get; set; }
    }
/// <summary>
/// Provides functionality to react on requests to symbols in the server extensions namespace.
/// </summary>
public class ServerExtension : IServerExtension
    {
        /// <summary>
        /// Instantiates and holds a request listener in order to receive events for requests.
        /// </summary>
        private readonly RequestListener requestListener = new RequestListener();

        /// <summary>
        /// Holds the file name from the latest "GetCurrentTestCases" write. The field is
        /// overwritten on each such request and shared by all clients of this extension instance.
        /// </summary>
        private string requestFileName = "";

        // Define clientdriver to use th PlsDriver exposed methods and properties--> Initialize class ADSTestDriverClass()
        private ADSTestDriverClass clientDriver = null;

        /// <summary>
        /// Uses a log4net logger named after the declaring type, which is resolved through
        /// reflection once when the class is initialized.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// ESC calls this method during initialization.
        /// </summary>
        /// <returns>ErrorValue</returns>
        public ErrorValue Init()
        {
            // Register event handler for request.
            requestListener.OnRequest += new EventHandler<RequestListenerEventArgs.OnRequestEventArgs>(OnRequest);

            // The event subscription above is the only wiring, so OnRequest runs only after Init.
            // Init reports success without checking anything else.
            return ErrorValue.HMI_E_OK;
        }

        /// <summary>
        /// Called when a command is requested.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        private void OnRequest(object sender, RequestListenerEventArgs.OnRequestEventArgs e)
        {
            // The outer try only catches failures outside the per-command handler, such as setting
            // the request result or enumerating the commands. It rethrows them as a TcHmiException
            // carrying HMI_E_EXTENSION.
            try
            {
                // Process each command.
                e.Commands.Result = ServerExtensionErrorValue.ServerExtensionSuccess;

                // Commands are handled in the order they arrive. A command that changes driver
                // state, such as "InitExtension" or "SetCurrentTestFileName", affects later
                // commands in the same request.
                foreach (Command c in e.Commands)
                {
                    // Handle command with try-catch to proceed iteration in case of exceptions.
                    try
                    {
                        // A C# switch on a string compares ordinally, so mappings must match these
                        // names exactly, including case. Any other name falls through to the
                        // default branch.
                        switch (c.Mapping)
                        {
                            case "GetCurrentTestCases":
                                // Runs only for a write with a payload once the driver exists. For
                                // a plain read, or before "InitExtension", the command is left
                                // with whatever result it arrived with.
                                if (c.IsSet && c.WriteValue != null && clientDriver != null)
                                {
                                    //Handle test case file choosen from Client side with out the extension
                                    requestFileName = (string)c.WriteValue;
                                 
                                    //Serialize  List<TestFileContent>  from ADSTestDriver to json string 
                                    var value1 = JsonConvert.SerializeObject(clientDriver.GetCurrentTestCases(requestFileName));
                                    // ReadValue receives the JSON text itself, not a structured
                                    // value, so the client has to parse it again.
                                    c.ReadValue = value1;

                                    // Mark command result as handled successfully.
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "ReadValue1 '" + c.Mapping + "' not handled.";
                                }
                                break;

                            case "UpdateSingleRootObject":
                                // The write value must be a JSON object matching TestFileContent.
                                // Malformed JSON throws, and the catch at the end of the loop
                                // reports it on this command.
                                if (c.IsSet && c.WriteValue != null && clientDriver != null)
                                {
                                    //Deserialize json string to object TestFileContent 
                                    TestFileContent fileContent = JsonConvert.DeserializeObject<TestFileContent>((string) c.WriteValue);
                                    int result = clientDriver.UpdateSingleRootObject(fileContent);
                                    c.ReadValue = result;
                                    // The driver's int is treated as 0 for success and anything
                                    // else as failure. For example, a result of 2 gives
                                    // ServerExtensionFail, while ReadValue still carries 2 back to
                                    // the client.
                                    if (result == 0)
                                    {
                                        // Mark command result as handled successfully.
                                        c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                        c.ResultString = "UpdateSingleRootObject '" + c.Mapping + "' has been handled.";
                                    }
                                    else
                                    {
                                        c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionFail;
                                        c.ResultString = "UpdateSingleRootObject '" + c.Mapping + "' has been handled by error.";
                                    }
                                }
                                break;
                            case "SaveSingleFile":
                                if (c.IsSet && c.WriteValue != null && clientDriver != null)
                                {
                                    //Deserialize json string to object TestFileContent 
                                    TestFileContent fileContent = JsonConvert.DeserializeObject<TestFileContent>((string)c.WriteValue);
                                    // Unlike "UpdateSingleRootObject", ExtensionResult is set to
                                    // success whatever int the driver returns. The client must
                                    // inspect ReadValue to learn the driver's outcome.
                                    int result = clientDriver.SaveSingleFile(fileContent);
                                    c.ReadValue = result;

                                    // Mark command result as handled successfully.
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "SaveSingleFile '" + c.Mapping + "' has been handled.";
                                }
                                break;

                            case "DeleteSingleTestFile":
                                if (c.IsSet && c.WriteValue != null && clientDriver != null)
                                {
                                    // The write value is passed to the driver as a raw string
                                    // rather than JSON. The driver's status is returned in
                                    // ReadValue, and the extension result is marked success
                                    // regardless of it.
                                    int state = clientDriver.DeleteSingleTestFile((string) c.WriteValue);

                                    // Mark command result as handled successfully.
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "DeleteSingleTestFile '" + c.Mapping + "' has been handled.";

                                    c.ReadValue = state;
                                }
                                break;

                            case "UpdateSingleOutput":
                                if (c.IsSet && c.WriteValue != null && clientDriver != null)
                                {
                                    //Deserialize json string to object Matchingoutput 
                                    Matchingoutput output = JsonConvert.DeserializeObject<Matchingoutput>((string)c.WriteValue);
                                    // As with the other single-item updates, the driver's int
                                    // status goes to ReadValue while ExtensionResult is always
                                    // success.
                                    int state = clientDriver.UpdateSingleOutput(output);

                                    // Mark command result as handled successfully.
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "UpdateSingleOutput '" + c.Mapping + "' has been handled.";

                                    c.ReadValue = state;
                                }
                                break;

                            case "UpdateSingleInput":
                                if (c.IsSet && c.WriteValue != null && clientDriver != null)
                                {
                                    //Deserialize json string to object Affectedinput 
                                    Affectedinput input = JsonConvert.DeserializeObject<Affectedinput>((string)c.WriteValue);
                                    int state = clientDriver.UpdateSingleInput(input);

                                    // Mark command result as handled successfully.
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "UpdateSingleInput '" + c.Mapping + "' has been handled.";

                                    c.ReadValue = state;
                                }
                                break;
                            case "UpdateSingleAnalog":
                                if (c.IsSet && c.WriteValue != null && clientDriver != null)
                                {
                                    //Deserialize json string to object Analog device 
                                    Analogdevice analog = JsonConvert.DeserializeObject<Analogdevice>((string) c.WriteValue);
                                    // The analog update follows the same pattern: the JSON payload
                                    // becomes an Analogdevice, and the driver's status is returned
                                    // unchanged.
                                    int state = clientDriver.UpdateSingleAnalog(analog);

                                    // Mark command result as handled successfully.
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "UpdateSingleAnalog '" + c.Mapping + "' has been handled.";

                                    c.ReadValue = state;
                                }
                                break;

                            case "GetTestCaseFileNames":
                                // Requires a write (IsSet) but ignores the written value, so the
                                // client can send anything to trigger this listing.
                                if (c.IsSet && clientDriver != null)
                                {
                                    //Serialize  List<string>  from ADSTestDriver to json string 
                                    var value = JsonConvert.SerializeObject(clientDriver.GetTestCaseFileNames());
                                    c.ReadValue = value;
                                    // The whole serialized list is written to the log at info
                                    // level on every call. Log size therefore grows with the
                                    // number of test files.
                                    log.InfoFormat("Calling GetTestCaseFileNames allfile names  =  {0}",value);
                                    // Mark command result as handled successfully.
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "ReadValue1 '" + c.Mapping + "' not handled.";
                                }
                                break;

                            case "GetInputCase":
                                // Unlike the commands above, there is no IsSet check, so the data
                                // is returned for both reads and writes once the driver exists.
                                if (clientDriver != null)
                                {
                                    //Serialize  Io_data  from ADSTestDriver to json string 
                                    var input = JsonConvert.SerializeObject(clientDriver.GetInputCase());
                                    c.ReadValue = input;

                                    // Mark command result as handled successfully.
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "ReadValue1 '" + c.Mapping + "' not handled.";
                                }
                                break;
                            case "GetOutputCase":
                                if (clientDriver != null)
                                {
                                    //Serialize  Io_data  from ADSTestDriver to json string 
                                    var output = JsonConvert.SerializeObject(clientDriver.GetOutputCase());
                                    c.ReadValue = output;

                                    // Mark command result as handled successfully.
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "GetOutputCase '" + c.Mapping + "' not handled.";
                                }
                                break;

                            case "GetAnalogCase":
                                if (clientDriver != null)
                                {
                                    //Serialize  Io_data  from ADSTestDriver to json string 
                                    var analog = JsonConvert.SerializeObject(clientDriver.GetAnalogCase());
                                    c.ReadValue = analog;

                                    // Mark command result as handled successfully.
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "ReadValue1 '" + c.Mapping + "' not handled.";
                                }
                                break;
                            case "GetConnectionStatus":
                                if (clientDriver != null)
                                {
                                    // The connection state is returned as a bool, not JSON. Like
                                    // every driver-dependent case, it yields no value until
                                    // "InitExtension" has created the driver.
                                    bool status = clientDriver.GetConnectionStatus();
                                    c.ReadValue = status;
                                    
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "Command '" + c.Mapping + "' handled.";
                                }
                                break;

                            case "GetCurrentTestFileName":
                                if (clientDriver != null)
                                {
                                    // The name is returned as a plain string. It is the driver's
                                    // current file, which "SetCurrentTestFileName" sets; it is not
                                    // the requestFileName field above.
                                    string currentTestFileName = clientDriver.GetCurrentTestFileName();
                                    c.ReadValue = currentTestFileName;


                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "Command '" + c.Mapping + "' handled.";
                                }
                                break;
                            case "GetNewTestCaseFlag":
                                if (clientDriver != null)
                                {
                                    // Reads back the flag that "SetNewTestCaseFlag" stores in the
                                    // driver, returned as a bool.
                                    bool flag = clientDriver.GetNewTestCaseFlag();
                                    c.ReadValue = flag;

                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "Command '" + c.Mapping + "' handled.";
                                }
                                break;

                            case "SetNewTestCaseFlag":
                                if (clientDriver != null && c.WriteValue != null)
                                {
                                    // Boolean.Parse accepts "true" or "false" in any case, with
                                    // surrounding whitespace. Any other text throws
                                    // FormatException, which the per-command catch turns into a
                                    // failed command, so the flag stays unchanged.
                                    bool currentflag = Boolean.Parse((string)c.WriteValue);
                                    clientDriver.SetNewTestCaseFlag(currentflag);
                                    // ReadValue carries the HMI_E_OK code as an int to acknowledge
                                    // the write. The setter's own outcome is not reported because
                                    // it returns nothing that is used here.
                                    c.ReadValue = (int)ErrorValue.HMI_E_OK;

                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "Command '" + c.Mapping + "' handled.";
                                }
                                break;
                            case "SetCurrentTestFileName":
                                if (clientDriver != null && c.WriteValue != null)
                                {

                                    // The string is handed to the driver without checking that
                                    // such a test file exists.
                                    clientDriver.SetCurrentTestFileName((string)c.WriteValue);
                                    c.ReadValue = (int)ErrorValue.HMI_E_OK;

                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ResultString = "Command '" + c.Mapping + "' handled.";
                                }
                                break;

                            case "ConnectPLC":
                                //deserialise
                                PLCInfo plcinfo = JsonConvert.DeserializeObject<PLCInfo>((string) c.WriteValue);
                                if (clientDriver != null)
                                {
                                    ADSOperationCode result = clientDriver.ConnectPLC(plcinfo.plcName, plcinfo.amsNetID,
                                        plcinfo.port, plcinfo.inputFilter, plcinfo.outputFilter, plcinfo.analogFilter);
                                    // ReadValue mirrors ExtensionResult with the numeric codes 0
                                    // for success and 1 for failure, so the client sees the
                                    // outcome even where only the read value is visible. Any code
                                    // other than OperationSucceeded counts as failure.
                                    if (result == ADSOperationCode.OperationSucceeded)
                                    {
                                        c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                        c.ReadValue = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    }
                                    else
                                    {
                                        c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionFail;
                                        c.ReadValue = ServerExtensionErrorValue.ServerExtensionFail;
                                    }
                                }
                                else
                                {
                                    // With no driver, the connect attempt is reported as failed
                                    // instead of being left untouched, unlike most other commands.
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionFail;
                                    c.ReadValue = ServerExtensionErrorValue.ServerExtensionFail;
                                }
                                break;

                            case "DisconnectFromPLC":
                                // A missing driver is treated like an ADS failure, so this command
                                // always gets a definite result.
                                ADSOperationCode disconnectStatus = clientDriver == null ? ADSOperationCode.ADS_FAILED : clientDriver.DisconnectFromPLC();
                                if (disconnectStatus == ADSOperationCode.OperationSucceeded)
                                {
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionSuccess;
                                    c.ReadValue = ServerExtensionErrorValue.ServerExtensionSuccess;
                                }
                                else
                                {
                                    c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionFail;
                                    c.ReadValue = ServerExtensionErrorValue.ServerExtensionFail;
                                }
                                break;

                            case "InitExtension":
                                // The driver is created once and then reused by every later
                                // request. Sending "InitExtension" again does not replace it.
                                if(clientDriver == null)
                                {
                                    clientDriver = new ADSTestDriverClass();
                                }
                                
                                // InitDriver runs on every "InitExtension" request, including
                                // repeated ones, so the driver must tolerate being initialized
                                // more than once. Only ReadValue reports the outcome (0 gives
                                // ServerExtensionSuccess, anything else gives
                                // ServerExtensionFail); ExtensionResult is not set here.
                                int initResult = clientDriver.InitDriver();
                                if (initResult == 0)
                                {
                                    c.ReadValue = ServerExtensionErrorValue.ServerExtensionSuccess;
                                }
                                else
                                {
                                    c.ReadValue = ServerExtensionErrorValue.ServerExtensionFail;
                                }
                                    
                                // The raw int from InitDriver is logged, not the mapped success or
                                // fail value.
                                log.InfoFormat("InitExtension done, status = {0}",initResult);
                                break;

                            default:
                                // Any mapping not listed above is rejected, and its name is echoed
                                // in ResultString to help find typos.
                                c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionFail;
                                c.ResultString = "Unknown command '" + c.Mapping + "' not handled.";
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps the loop going, so one failing command does not stop
                        // the others in the same request.
                        c.ExtensionResult = ServerExtensionErrorValue.ServerExtensionFail;
                        // The full exception text, including the stack trace, is returned to the
                        // client in ResultString.
                        c.ResultString = "Calling command '" + c.Mapping + "' failed! Additional information: " + ex.ToString();
                    }
                }
            }
            catch(Exception ex)
            {
                // The original exception is flattened into a message string, so its type is lost
                // and only its text and the HMI_E_EXTENSION code reach the server.
                throw new TcHmiException(ex.ToString(), ErrorValue.HMI_E_EXTENSION);
            }
        }
    }
}
