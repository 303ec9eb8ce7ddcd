/*
 * Drives PLC test cases over an ADS client: when a watched output tag takes a configured state, it
 * writes configured values to related inputs and holds, ramps or randomizes analog values, each on
 * its own worker thread. Tag catalogs for inputs, outputs and analogs are read from JSON files
 * beside the assembly and rebuilt from PLC variable comments when the PLC connects. A case is
 * built with SetNewTestCaseFlag(true), repeated UpdateSingleRootObject calls and SaveSingleFile.
 * It is run by loading it with GetCurrentTestCases and starting it with SetCurrentTestFileName.
 * Every file path is appended to the directory InitDriver stores, and alltestcases.json keeps the
 * saved case names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Linq;
using log4net;
using TwinCAT.Ads;


namespace ADSTestDriver
{
    /// <summary>
    /// All state lives in instance fields, so one instance holds one PLC connection, one case under
    /// construction and one loaded case. Event handlers from the ADS client and the worker threads
    /// they start read the same lists that the public methods change, and only a few steps take
    /// myLock.
    /// </summary>
    public class ADSTestDriverClass
    {

        /// <summary>
        /// Roots of the loaded case, which OnCommClientDataChange walks on every tag change.
        /// GetCurrentTestCases fills this field and returns the same list instance to its caller.
        /// </summary>
        private List<Root> AllRootObjects;
        /// <summary>
        /// Roots being assembled for the next save: UpdateSingleRootObject appends to it,
        /// SaveSingleFile serializes it, and SetNewTestCaseFlag(true) or DeleteSingleTestFile
        /// empties it.
        /// </summary>
        private List<Root> InterMediateRootObjects;
        /// <summary>
        /// Roots searched by the matching helpers near the end of the class; every path that resets
        /// a case clears it along with the other root lists.
        /// </summary>
        private List<Root> PendingRootObjects;
        /// <summary>
        /// Every input, output and analog entry built in adsClient_Connected is also appended to
        /// these three lists, and a reconnect adds to them rather than replacing them.
        /// </summary>
        private List<Matchingoutput> AllRawOutputs;
        private List<Affectedinput> AllRawInputs;
        private List<Analogdevice> AllRawAnalogs;
        /// <summary>
        /// Tag catalogs handed to the HMI. InitDriver loads them from JSON and adsClient_Connected
        /// rebuilds them from PLC variables. Each output name appears twice, once for each matching
        /// state.
        /// </summary>
        private List<Matchingoutput> OnlyOutputHMITagList;
        private List<Affectedinput> OnlyInputsHMITag;
        private List<Analogdevice> OnlyAnalogsHMITag;
        /// <summary>
        /// Names of saved cases as the user typed them (trimmed, spaces kept). Each change is
        /// written back to alltestcases.json.
        /// </summary>
        private List<TestCaseFileName> FileList;

        /// <summary>
        /// Written by the Connected handler under myLock and cleared by DisposeClient.
        /// </summary>
        public bool IsPLCConnected
        {
            set;
            get;
        }

        /// <summary>
        /// Created on the first ConnectPLC and set back to null only by a successful
        /// DisconnectFromPLC. Each PLC read or write checks it first.
        /// </summary>
        private AdsClient adsClient = null;
        private string plcLocalName = null;
        private string plcLocalAmsNetId = null;
        private int plcPort = 0;
        /// <summary>
        /// Words searched for, ignoring case, in each PLC variable's comment to sort it as input,
        /// output or analog. ConnectPLC replaces these defaults.
        /// </summary>
        private string outputFilter = "output";
        private string inputFilter = "input";
        private string analogFilter = "analog";
        /// <summary>
        /// Bare file names; each is appended to _adsModulePath when read or written.
        /// </summary>
        private string OnlyInputsHMITagFile = "OnlyInputsHMITag.json";
        private string OnlyAnalogsHMITagFile = "OnlyAnalogsHMITag.json";
        private string OnlyOutputHMITagFile = "OnlyOutputHMITag.json";
        private string allTestCaseFileName = "alltestcases.json";

        /// <summary>
        /// One logger shared by every instance, named after this class.
        /// </summary>
        private static readonly ILog log =
     LogManager.GetLogger
         (MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Grown only by FindDevice, under myLock.
        /// </summary>
        public List<Device> DevicesList = new List<Device>();
        /// <summary>
        /// Shared lock for the current file name, the started flag, the device list, the connected
        /// flag and the analog step calculation.
        /// </summary>
        private readonly object myLock = new object();

        /// <summary>
        /// Carried across UpdateSingleRootObject calls to decide whether a matched output entry
        /// moves into the new root. SaveSingleFile resets both values.
        /// </summary>
        private bool pastMatchingState = false;
        private string currentProcessingTag = "";
        /// <summary>
        /// Ads module path variable
        /// </summary>
        private string _adsModulePath = "";
        /// <summary>
        /// Held with a .json suffix; GetCurrentTestFileName strips it before returning.
        /// </summary>
        private string currentTestFileName = "";
        /// <summary>
        /// Gates OnCommClientDataChange: no input or analog is driven until SetCurrentTestFileName
        /// sets this, and DeleteSingleTestFile clears it again.
        /// </summary>
        private bool hastestStarted = false;
        /// <summary>
        /// UpdateSingleRootObject and SaveSingleFile refuse work with -1 while this is false.
        /// </summary>
        private bool newTestCaseFlag = false;
        /// <summary>
        /// Method ADSTestDriverClass default constructor.
        /// </summary>
        /// 
        public ADSTestDriverClass()
        {

            // Every list starts empty rather than null, so the getters and the Clear calls
            // elsewhere work even before InitDriver runs.
            AllRawOutputs = new List<Matchingoutput>();
            AllRawInputs = new List<Affectedinput>();
            AllRawAnalogs = new List<Analogdevice>();

            OnlyOutputHMITagList = new List<Matchingoutput>();
            OnlyInputsHMITag = new List<Affectedinput>();
            OnlyAnalogsHMITag = new List<Analogdevice>();
            //added with serializable
            AllRootObjects = new List<Root>();
            InterMediateRootObjects = new List<Root>();

            FileList = new List<TestCaseFileName>();

            PendingRootObjects = new List<Root>();

            log.Info("ADSTestDriverClass construction done!");
        }

        /// <summary>
        /// Removes the first ".json" found, wherever it appears: "Run_1.json" gives "Run_1". A name
        /// without it, including the initial empty string, is returned unchanged.
        /// </summary>
        public string GetCurrentTestFileName()
        {
            string extension = ".json";
            int index = currentTestFileName.IndexOf(extension);
            return (index < 0)
               ? currentTestFileName
               : currentTestFileName.Remove(index, extension.Length);
        }

        /// <summary>
        /// Adds .json only when the name has none anywhere, then marks the test as started so that
        /// tag changes begin to drive inputs. Both writes happen under myLock. A null name throws
        /// at Contains.
        /// </summary>
        public void SetCurrentTestFileName(string fileName_)
        {
            lock (myLock)
            {
                currentTestFileName = fileName_;
                if (!currentTestFileName.Contains(".json"))
                {
                    currentTestFileName += ".json";
                }
                hastestStarted = true;
            }
        }

        public bool GetNewTestCaseFlag()
        {
            return newTestCaseFlag;
        }

        /// <summary>
        /// Passing true discards all roots in the pending, loaded and intermediate lists before a
        /// new case is built. Passing false changes only the flag.
        /// </summary>
        public void SetNewTestCaseFlag(bool status_)
        {
            log.InfoFormat("Data set in SetNewTestCaseFlag {0}", status_);
            newTestCaseFlag = status_;
            if (newTestCaseFlag)
            {
                // The inner lists of each root are emptied as well as the outer list. Any caller
                // still holding a root, or the list returned by GetCurrentTestCases, therefore
                // sees empty lists afterwards.
                if (PendingRootObjects != null && PendingRootObjects.Count > 0)
                {
                    foreach (Root r in PendingRootObjects)
                    {
                        List<Matchingoutput> matchingoutputs = r.matchingoutputs;
                        if (matchingoutputs != null && matchingoutputs.Count > 0)
                        {
                            matchingoutputs.Clear();
                        }
                        List<Affectedinput> affectedinputs = r.affectedinputs;
                        if (affectedinputs != null && affectedinputs.Count > 0)
                        {
                            affectedinputs.Clear();
                        }
                        List<Analogdevice> analogdevices = r.analogdevices;
                        if (analogdevices != null && analogdevices.Count > 0)
                        {
                            analogdevices.Clear();
                        }
                    }
                    PendingRootObjects.Clear();
                }

                if (AllRootObjects != null && AllRootObjects.Count > 0)
                {
                    foreach (Root r in AllRootObjects)
                    {
                        List<Matchingoutput> matchingoutputs = r.matchingoutputs;
                        if (matchingoutputs != null && matchingoutputs.Count > 0)
                        {
                            matchingoutputs.Clear();
                        }
                        List<Affectedinput> affectedinputs = r.affectedinputs;
                        if (affectedinputs != null && affectedinputs.Count > 0)
                        {
                            affectedinputs.Clear();
                        }
                        List<Analogdevice> analogdevices = r.analogdevices;
                        if (analogdevices != null && analogdevices.Count > 0)
                        {
                            analogdevices.Clear();
                        }
                    }
                    AllRootObjects.Clear();
                }

                if (InterMediateRootObjects != null && InterMediateRootObjects.Count > 0)
                {
                    foreach (Root r in InterMediateRootObjects)
                    {
                        List<Matchingoutput> matchingoutputs = r.matchingoutputs;
                        if (matchingoutputs != null && matchingoutputs.Count > 0)
                        {
                            matchingoutputs.Clear();
                        }
                        List<Affectedinput> affectedinputs = r.affectedinputs;
                        if (affectedinputs != null && affectedinputs.Count > 0)
                        {
                            affectedinputs.Clear();
                        }
                        List<Analogdevice> analogdevices = r.analogdevices;
                        if (analogdevices != null && analogdevices.Count > 0)
                        {
                            analogdevices.Clear();
                        }
                    }
                    InterMediateRootObjects.Clear();
                }
            }
            
        }

        /// <summary>
        /// Must run before the file methods, because it stores the assembly directory that every
        /// file name is appended to. It configures log4net if needed, then reads or creates the
        /// case list and reads the three tag catalogs. Exceptions from the logging setup propagate;
        /// otherwise the method returns 0 whenever it returns.
        /// </summary>
        public int InitDriver()
        {

            string asmPath = System.IO.Path
                .GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // All paths below are built by plain concatenation and rely on this trailing
            // directory separator.
            asmPath += Path.DirectorySeparatorChar;
            /*________FOR INIT LOG ___________*/
            if (!log4net.LogManager.GetRepository().Configured)
            {
                // Only reached while log4net has no configuration, so a second InitDriver call
                // leaves logging as it is.
                string configFile = asmPath + "logfile.txt";
                /*  Search for log4net.config path and processing trace log path.
              search paths are asm path and parent. */
                string[] entries = asmPath.Split(Path.DirectorySeparatorChar);

                string asmParentPath = "";
                // Worked example: "C:\a\b\" splits into "C:", "a", "b" and a trailing empty entry
                // ("/a/b/" into "", "a", "b" and ""). Dropping only that last entry rebuilds the
                // path with its trailing separator, so log4net.config and logfile.txt sit next to
                // the assembly.
                for (int i = 0; i < entries.Length - 1; i++)
                {
                    asmParentPath += (entries[i] + Path.DirectorySeparatorChar);
                }
                System.IO.FileInfo myFile = new System.IO.FileInfo(asmParentPath + "log4net.config");

                configFile = asmParentPath + "logfile.txt";
                // An existing log4net.config is used unchanged. A missing one is generated with a
                // rolling file appender that logs every level to logfile.txt beside the assembly
                // and keeps 5 backups of 10 MB.
                if (!myFile.Exists)
                {
                    using (StreamWriter file_ = new StreamWriter(asmParentPath + "log4net.config"))
                    {
                        file_.WriteLine("<log4net>");
                        file_.WriteLine("<root>");
                        file_.WriteLine("<level value=\"ALL\" />");
                        file_.WriteLine("<appender-ref ref=\"file\" />");
                        file_.WriteLine("</root>");
                        file_.WriteLine("<appender name=\"file\" type=\"log4net.Appender.RollingFileAppender\">");
                        file_.WriteLine(@"<file value=""" + configFile + @"""/>");
                        file_.WriteLine(@"<appendToFile value=""true"" />");
                        file_.WriteLine(@"<rollingStyle value=""Size"" />");
                        file_.WriteLine(@"<maxSizeRollBackups value=""5"" />");
                        file_.WriteLine(@"<maximumFileSize value=""10MB"" />");
                        file_.WriteLine(@"<staticLogFileName value=""true"" />");
                        file_.WriteLine(@"<layout type=""log4net.Layout.PatternLayout"">");
                        file_.WriteLine(@"<conversionPattern value=""%date [%thread] %level %logger - %message%newline"" />");
                        file_.WriteLine(@"</layout>");
                        file_.WriteLine(@"</appender>");
                        file_.WriteLine(@"</log4net>");
                    }
                }

                // Applies the file whether it was just written or was already present.
                log4net.Config.XmlConfigurator.Configure(myFile);

            }

            const int ADS_SUCCESS = 0;
            const int ADS_ERROR_1 = -1;
            int retVal = ADS_ERROR_1;

            log.InfoFormat("InitDriver _path = {0}", asmPath);
            // Later file methods use this path with its trailing separator, so the bare file names
            // are appended directly.
            _adsModulePath = asmPath;

            try
            {

                 // FIRST READ ALL FILES AND PUT THEM UNDER FileList array
                // and see if there ar common file names. if there is something duplicated delete the second one!
                FileInfo fileListInfo_ = new FileInfo(_adsModulePath + allTestCaseFileName);
                // When alltestcases.json is missing, the else branch creates it holding an empty
                // JSON array, so later saves rewrite a known file.
                if (fileListInfo_.Exists)
                {
                    using (StreamReader r = new StreamReader(_adsModulePath + allTestCaseFileName))
                    {
                        string jsonString_ = r.ReadToEnd();
                        FileList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<TestCaseFileName>>(jsonString_);
                    }
                    //remove possible redundant filenames!!
                    var fileCurrent_ = "";
                    if (FileList.Count > 0)
                    {
                        fileCurrent_ = FileList[0].fileName;
                    }
                    // Each later entry is compared only with the first entry's name, so
                    // ["A","B","A"] becomes ["A","B"].
                    for (var i = 1; i < FileList.Count; i++)
                    {
                        var fileN = FileList[i];
                        if (fileCurrent_.CompareTo(fileN.fileName)==0)
                        {
                            FileList.Remove(fileN);
                        }
                    }
                    log.InfoFormat("InitDriver FileList file exists, count = {0} _adsModulePath = {1}, FileList.Count = {2}", FileList.Count, _adsModulePath, FileList.Count);
                }
                else
                {
                    FileList.Clear();
                    using (StreamWriter sw_ = new StreamWriter(_adsModulePath + allTestCaseFileName))
                    {
                        sw_.Write(Newtonsoft.Json.JsonConvert.SerializeObject(FileList));
                    }
                    log.InfoFormat("InitDriver FileList file does not exists, count = {0} _adsModulePath = {1}", FileList.Count, _adsModulePath);
                }

                // The catalogs are read in the order inputs, analogs, outputs. A missing file
                // throws and the catch skips the rest, so catalogs read before it take the file
                // content and later ones keep their previous lists.
                using (StreamReader r = new StreamReader(_adsModulePath + OnlyInputsHMITagFile))
                {
                    string jsonString_ = r.ReadToEnd();
                    OnlyInputsHMITag = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Affectedinput>>(jsonString_);
                }

                using (StreamReader r = new StreamReader(_adsModulePath + OnlyAnalogsHMITagFile))
                {
                    string jsonString_ = r.ReadToEnd();
                    OnlyAnalogsHMITag = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Analogdevice>>(jsonString_);
                }

                using (StreamReader r = new StreamReader(_adsModulePath + OnlyOutputHMITagFile))
                {
                    string jsonString_ = r.ReadToEnd();
                    OnlyOutputHMITagList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Matchingoutput>>(jsonString_);
                    log.Info("InitDriver OnlyOutputHMITagList count = " + OnlyOutputHMITagList.Count);
                }
                retVal = ADS_SUCCESS;
            }
            catch (Exception exc_)
            {
                // A missing catalog is only logged and still reported as success.
                // adsClient_Connected writes all three files once the PLC supplies variables.
                log.Info("Files containing the tag not found " + exc_.Message);
                retVal = ADS_SUCCESS;
            }
            return retVal;
        }
        /// <summary>
        /// Scans the output catalog for the first entry whose name equals the given one under
        /// string.CompareTo (culture-aware, case-sensitive) and whose matchingstate equals the
        /// given state. It returns 0 when such an entry exists and -1 when none does.
        /// </summary>
        public int UpdateSingleOutput(Matchingoutput outputToBeUpdated)
        {

            for (int j = 0; j < OnlyOutputHMITagList.Count; j++)
            {
                var itemOutput = OnlyOutputHMITagList[j].output;
                var itemOutMatchingState = OnlyOutputHMITagList[j].matchingstate;
                if (itemOutput.CompareTo(outputToBeUpdated.output) == 0 && outputToBeUpdated.matchingstate == itemOutMatchingState)
                {
                    OnlyOutputHMITagList[j].matchingstate = outputToBeUpdated.matchingstate;
                    return 0;
                }
            }
            return -1;
        }

        /// <summary>
        /// Copies value, delay, ignoreCase and the three error flags onto the first input entry
        /// with the same name, leaving the name and the processing flags alone. Returns 0 on a
        /// match and -1 otherwise. Both errorinput objects must be non-null, or the copy throws.
        /// </summary>
        public int UpdateSingleInput(Affectedinput inputToBeUpdated)
        {
           
            for (int j =0; j<OnlyInputsHMITag.Count; j++)
            {
                var itemInput = OnlyInputsHMITag[j].input;
                if (itemInput.CompareTo(inputToBeUpdated.input)==0)
                {
                    OnlyInputsHMITag[j].value = inputToBeUpdated.value;
                    OnlyInputsHMITag[j].delay = inputToBeUpdated.delay;
                    OnlyInputsHMITag[j].ignoreCase = inputToBeUpdated.ignoreCase;
                    OnlyInputsHMITag[j].errorinput.state = inputToBeUpdated.errorinput.state;
                    OnlyInputsHMITag[j].errorinput.alwaysactive = inputToBeUpdated.errorinput.alwaysactive;
                    OnlyInputsHMITag[j].errorinput.alwaysinactive = inputToBeUpdated.errorinput.alwaysinactive;
                    return 0;
                }
            
            }
            return -1;
        }

        /// <summary>
        /// Matches by address and copies the mode flags, range, timing, ignoreCase and error flags
        /// onto the first catalog entry found. The comment and data type stay as they were. Returns
        /// 0 on a match and -1 otherwise. The values and erroranalog objects must exist on both
        /// sides.
        /// </summary>
        public int UpdateSingleAnalog(Analogdevice analogToBeUpdated)
        {
            for (int j = 0; j < OnlyAnalogsHMITag.Count; j++)
            {
                var itemAnalog = OnlyAnalogsHMITag[j].address;
                if (itemAnalog.CompareTo(analogToBeUpdated.address) == 0)
                {
                    OnlyAnalogsHMITag[j].keepmiddle = analogToBeUpdated.keepmiddle;
                    OnlyAnalogsHMITag[j].minToMax = analogToBeUpdated.minToMax;
                    OnlyAnalogsHMITag[j].minMaxMin = analogToBeUpdated.minMaxMin;
                    OnlyAnalogsHMITag[j].values.max = analogToBeUpdated.values.max;
                    OnlyAnalogsHMITag[j].values.min = analogToBeUpdated.values.min;
                    OnlyAnalogsHMITag[j].delay = analogToBeUpdated.delay;
                    OnlyAnalogsHMITag[j].duration = analogToBeUpdated.duration;
                    OnlyAnalogsHMITag[j].ignoreCase = analogToBeUpdated.ignoreCase;
                    OnlyAnalogsHMITag[j].erroranalog.state = analogToBeUpdated.erroranalog.state;
                    OnlyAnalogsHMITag[j].erroranalog.nodata = analogToBeUpdated.erroranalog.nodata;
                    OnlyAnalogsHMITag[j].erroranalog.randomdata = analogToBeUpdated.erroranalog.randomdata;
                    return 0;
                }
            }
            return -1;
        }
        /// <summary>
        /// Accepts a name only if its resolved full path starts with the module directory plus a
        /// separator, ignoring case. "case.json" passes, while "..\other\case.json" resolves above
        /// the directory and fails. An exception during resolution, such as one caused by illegal
        /// characters, yields false.
        /// </summary>
        private bool IsInsideModulePath(string fileName)
        {
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(_adsModulePath) ? "." : _adsModulePath);
                // The added separator stops a sibling directory such as "binX" from passing as
                // inside "bin".
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(_adsModulePath + fileName);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the same name normalization as SaveSingleFile (trim, spaces to underscores,
        /// .json appended), deletes the file if it exists, drops matching list entries, rewrites
        /// alltestcases.json and stops the running test. Returns -1 only for a name that resolves
        /// outside the module directory, and 0 otherwise, including when no such file existed.
        /// </summary>
        public int DeleteSingleTestFile(string fileNameComing)
        {
            int retVal = 1;
            string originalNameRemained = "";
            fileNameComing = fileNameComing.Trim();
            originalNameRemained = fileNameComing;
            if (fileNameComing.ToLower().Contains(' '))
            {
                fileNameComing = fileNameComing.Replace(" ", "_");
            }
            fileNameComing += ".json";
            if (!IsInsideModulePath(fileNameComing))
            {
                log.InfoFormat("DeleteSingleTestFile invalid file name = {0}", originalNameRemained);
                return -1;
            }
            System.IO.FileInfo myFile = new System.IO.FileInfo(_adsModulePath + fileNameComing);
            if (myFile.Exists)
            {
                File.Delete(_adsModulePath + fileNameComing); 
            }
            // FileList holds the names as the user typed them, with spaces, so entries are matched
            // against originalNameRemained and not the underscored file name.
            for (var i = 0; i < FileList.Count; i++)
            {
                var fileN = FileList[i];
                if (fileN.fileName.CompareTo(originalNameRemained) == 0)
                {
                    FileList.Remove(fileN);
                }
            }
            using (StreamWriter sw_ = new StreamWriter(_adsModulePath + allTestCaseFileName))
            {
                sw_.Write(Newtonsoft.Json.JsonConvert.SerializeObject(FileList));
            }
            retVal = 0;
            // With these lists empty and hastestStarted false, OnCommClientDataChange drives
            // nothing until a case is loaded and started again.
            PendingRootObjects.Clear();
            AllRootObjects.Clear();
            InterMediateRootObjects.Clear();
            hastestStarted = false;
            return retVal;
        }

        /// <summary>
        /// Writes the roots collected in InterMediateRootObjects to the named file, replacing any
        /// existing file, then records the typed name in FileList and alltestcases.json. Returns -1
        /// while newTestCaseFlag is false or when the name resolves outside the module directory,
        /// and 0 otherwise. InterMediateRootObjects is left as it is.
        /// </summary>
        public int SaveSingleFile(TestFileContent allObjects)
        {
            if(!newTestCaseFlag)
            {
                log.InfoFormat("SaveSingleFile newTestCaseFlag should be set to restart new case, newTestCaseFlag  = {0}", newTestCaseFlag);
                return -1;
            }
            int retVal = 0;
            string fileNamePath_ = allObjects.filename;
            string originalFileNaming_ = allObjects.filename;
            fileNamePath_ = fileNamePath_.Trim();
            originalFileNaming_ = originalFileNaming_.Trim();
            //whenever we save a file there can not be any enabled updates on the HMI screens.
            pastMatchingState = false;
            currentProcessingTag = "";
            if (fileNamePath_.ToLower().Contains(' '))
            {
                fileNamePath_ = fileNamePath_.Replace(" ", "_");
            }
            fileNamePath_ += ".json";
            
            if (!IsInsideModulePath(fileNamePath_))
            {
                log.InfoFormat("SaveSingleFile invalid file name = {0}", originalFileNaming_);
                return -1;
            }
            System.IO.FileInfo myFile = new System.IO.FileInfo(_adsModulePath + fileNamePath_);
            // Replacing a file first drops its old FileList entries, so the Add below leaves a
            // single entry for that name.
            if (myFile.Exists)
            {
                File.Delete(_adsModulePath + fileNamePath_);
                foreach(var filN in FileList.ToList())
                {
                    if(filN.fileName.CompareTo(originalFileNaming_)==0)
                    {
                        FileList.Remove(filN);
                    }
                }
            }


            // An empty InterMediateRootObjects still produces a file, containing an empty JSON
            // array.
            using (StreamWriter sw_ = new StreamWriter(_adsModulePath + fileNamePath_))
            {
                sw_.Write(Newtonsoft.Json.JsonConvert.SerializeObject(InterMediateRootObjects));
            }
            var testFileNameHolder_ = new TestCaseFileName();
            testFileNameHolder_.fileName = originalFileNaming_;

            FileList.Add(testFileNameHolder_);
            //remove possible equal file names!
            for (var i = 0; i < FileList.Count-1; i++)
            {
                // The loop stops before the entry just added and compares against the normalized
                // name (underscores and .json), so it only catches entries stored in that form.
                var fileN = FileList[i];
                if (fileNamePath_.CompareTo(fileN.fileName) == 0)
                {
                    FileList.Remove(fileN);
                }
            }
            // Indexing 0 is safe here: the loop above never reaches the last entry, so at least
            // the entry just added remains.
            log.InfoFormat("SaveSingleFile FileList = {0}, {1}, _adsModulePath = {2}", FileList.Count, FileList[0].fileName, _adsModulePath);
            using (StreamWriter sw_ = new StreamWriter(_adsModulePath + allTestCaseFileName))
            {
                sw_.Write(Newtonsoft.Json.JsonConvert.SerializeObject(FileList));
            }
            
            log.InfoFormat("SaveSingleFile Saved and FileList  = {0}", FileList.Count);
            return retVal;

        }

        /// <summary>
        /// Builds one Root from the addresses the caller picked and appends it to
        /// InterMediateRootObjects. The outputs, inputs and analogdatas entries are read
        /// dynamically through outputAddress, inputAddress and analogAddress. Returns -1 without
        /// newTestCaseFlag or without any output, and 0 otherwise. The normalized file name is not
        /// used further in this method. All three lists must be non-null.
        /// </summary>
        public int UpdateSingleRootObject(TestFileContent objectToBeAdded)
        {
            if (!newTestCaseFlag)
            {
                log.InfoFormat("UpdateSingleRootObject newTestCaseFlag should be set to restart new case, newTestCaseFlag  = {0}", newTestCaseFlag);
                return -1;
            }
            string fileNamePath_ = objectToBeAdded.filename;
            fileNamePath_ = fileNamePath_.Trim();
            if (fileNamePath_.ToLower().Contains(' '))
            {
                fileNamePath_ = fileNamePath_.Replace(" ", "_");
            }
            if (!fileNamePath_.Contains(".json"))
            {
                fileNamePath_ += ".json";
            }
            // Kept non-null so that the Add at the end cannot fail.
            if (InterMediateRootObjects == null)
            {
                InterMediateRootObjects = new List<Root>();
            }
            Root newItem = new Root();
            newItem.ignore = objectToBeAdded.ignore;
            newItem.comment = objectToBeAdded.comment;
            newItem.matchingoutputs = new List<Matchingoutput>();
            newItem.affectedinputs = new List<Affectedinput>();
            newItem.analogdevices = new List<Analogdevice>();
            var outputs_ = objectToBeAdded.outputs;
            var inputs_ = objectToBeAdded.inputs;
            var analogs_ = objectToBeAdded.analogdatas;
            //it is possible that user delete every object and try to save it to a file witout deleting it and want to
            //start a new test file, this case don't save anything! Since the function SaveSingleFile() used afterwards
            //needs outputs at least, we handle this here

            if (outputs_.Count == 0 && inputs_.Count == 0 && analogs_.Count == 0)
            {
                // With all three lists empty, this resets the pending and loaded roots and adds no
                // root to InterMediateRootObjects.
                PendingRootObjects.Clear();
                AllRootObjects.Clear();
                log.InfoFormat("All internal data deleted, ready to create new test file");
                return 0;

            }

            log.InfoFormat("InterMediateRootObjects outputs  = {0}", outputs_.Count);
            /**  sending outputs handle they are a must! */
            if (outputs_.Count == 0)
            {
                log.InfoFormat("Error in SaveSingleRootObject no output specified returning error");
                return -1;
            }

            // A matched output entry is moved, not copied: it leaves OnlyOutputHMITagList and
            // becomes part of the new root, so the HMI no longer offers it.
            foreach (dynamic output in outputs_)
            {
                string outputAddress = output.outputAddress;
                
                for (int i = 0; i < OnlyOutputHMITagList.Count; i++)
                {
                    var outputName = OnlyOutputHMITagList[i].output;
                    if (outputName.CompareTo(outputAddress) == 0)
                    {
                        currentProcessingTag = outputName;
                        // currentProcessingTag was set to outputName on the line above, so this
                        // test reduces to the name being longer than two characters and
                        // pastMatchingState equalling the entry's state. For example, after
                        // SaveSingleFile pastMatchingState is false, so a matching entry with
                        // state true is moved and pastMatchingState becomes true; a later matching
                        // entry with state true is then only logged and stays in the catalog.
                        if (currentProcessingTag != null && currentProcessingTag.Length > 2 && outputName.CompareTo(currentProcessingTag) == 0 && pastMatchingState == OnlyOutputHMITagList[i].matchingstate)
                        {
                            log.InfoFormat("SaveSingleRootObject currentProcessingTag = {0}, matchingState = {1} ", currentProcessingTag, OnlyOutputHMITagList[i].matchingstate);
                        }
                        else
                        {
                            pastMatchingState = OnlyOutputHMITagList[i].matchingstate;
                            newItem.matchingoutputs.Add(OnlyOutputHMITagList[i]);
                            OnlyOutputHMITagList.RemoveAt(i);
                            log.InfoFormat("SaveSingleRootObject OnlyOutputHMITagList {0} is removed ", outputName);
                        }
                    }
                }
            }
            // Inputs and analogs are copied field by field into new objects, so the catalogs keep
            // their entries, and later UpdateSingleInput or UpdateSingleAnalog calls do not alter
            // roots already built.
            foreach (dynamic input_ in inputs_)
            {
                var itemInput = new Affectedinput();
                itemInput.errorinput = new Errorinput();
                string inputAddress = input_.inputAddress;
                for (int i = 0; i < OnlyInputsHMITag.Count; i++)
                {
                    var inputName = OnlyInputsHMITag[i].input;
                    if (inputName.CompareTo(inputAddress) == 0)
                    {
                        itemInput.input = OnlyInputsHMITag[i].input;
                        itemInput.currentoutput = OnlyInputsHMITag[i].currentoutput;
                        itemInput.dataprocessed = OnlyInputsHMITag[i].dataprocessed;
                        itemInput.value = OnlyInputsHMITag[i].value;
                        itemInput.delay = OnlyInputsHMITag[i].delay;
                        itemInput.ignoreCase = OnlyInputsHMITag[i].ignoreCase;
                        itemInput.alreadyUsed = OnlyInputsHMITag[i].alreadyUsed;
                        itemInput.errorinput.state = OnlyInputsHMITag[i].errorinput.state;
                        itemInput.errorinput.alwaysactive = OnlyInputsHMITag[i].errorinput.alwaysactive;
                        itemInput.errorinput.alwaysinactive = OnlyInputsHMITag[i].errorinput.alwaysinactive;
                        /** inputs are simple to handle! */
                        newItem.affectedinputs.Add(itemInput);
                     }
                  }
            }

            // Each catalog entry with a matching address adds one copy, and an address with no
            // catalog entry adds nothing.
            foreach (dynamic analog in analogs_)
            {
                var itemAnalog = new Analogdevice();
                itemAnalog.erroranalog = new Erroranalog();
                itemAnalog.values = new Values();
                string analogAddress = analog.analogAddress;
                for (int i = 0; i < OnlyAnalogsHMITag.Count; i++)
                {
                    var analogName = OnlyAnalogsHMITag[i].address;
                    if (analogName.CompareTo(analogAddress) == 0)
                    {
                        itemAnalog.address = OnlyAnalogsHMITag[i].address;
                        itemAnalog.comment = OnlyAnalogsHMITag[i].comment;
                        itemAnalog.keepmiddle = OnlyAnalogsHMITag[i].keepmiddle;
                        itemAnalog.minToMax = OnlyAnalogsHMITag[i].minToMax;
                        itemAnalog.minMaxMin = OnlyAnalogsHMITag[i].minMaxMin;
                        itemAnalog.analogDataType = OnlyAnalogsHMITag[i].analogDataType;
                        itemAnalog.dataprocessed = OnlyAnalogsHMITag[i].dataprocessed;
                        itemAnalog.duration = OnlyAnalogsHMITag[i].duration;
                        itemAnalog.delay = OnlyAnalogsHMITag[i].delay;
                        itemAnalog.values.max = OnlyAnalogsHMITag[i].values.max;
                        itemAnalog.values.min = OnlyAnalogsHMITag[i].values.min;
                        itemAnalog.erroranalog.state = OnlyAnalogsHMITag[i].erroranalog.state;
                        itemAnalog.erroranalog.nodata = OnlyAnalogsHMITag[i].erroranalog.nodata;
                        itemAnalog.erroranalog.randomdata = OnlyAnalogsHMITag[i].erroranalog.randomdata;
                        newItem.analogdevices.Add(itemAnalog);
                    }
                }
            }
            // The root is added even when no catalog entry matched, in which case its lists are
            // empty.
            InterMediateRootObjects.Add(newItem);
            log.InfoFormat("InterMediateRootObjects count  = {0}", InterMediateRootObjects.Count);
            return 0;

        }

        /// <summary>
        /// Loads a saved case into AllRootObjects and returns that field itself, so the caller
        /// shares the list that OnCommClientDataChange walks. The name is normalized like the other
        /// file methods. A name outside the module directory, or a file that cannot be read, yields
        /// an empty list. Pending roots are cleared as well.
        /// </summary>
        public List<Root> GetCurrentTestCases(string fileName_)
        {
            PendingRootObjects.Clear();
            AllRootObjects.Clear();
            fileName_ = fileName_.Trim();
            if (fileName_.ToLower().Contains(' '))
            {
                fileName_ = fileName_.Replace(" ", "_");
            }
            if (!fileName_.Contains(".json"))
            {
                fileName_ += ".json";
            }
            if (!IsInsideModulePath(fileName_))
            {
                return AllRootObjects;
            }
            try
            {
                using (StreamReader r = new StreamReader(_adsModulePath + fileName_))
                {
                    if (AllRootObjects != null)
                    {
                        AllRootObjects.Clear();
                    }
                    string jsonString_ = r.ReadToEnd();
                    // The field is replaced by the deserialized list rather than filled in place,
                    // so lists handed out by earlier calls remain the emptied old instance.
                    AllRootObjects = Newtonsoft.Json.JsonConvert
                    .DeserializeObject<List<Root>>(jsonString_);
                    log.InfoFormat("AllRootObjects in GetCurrentTestCases  count  = {0}", AllRootObjects.Count);
                }
            }
            catch(Exception)
            {
                AllRootObjects.Clear();
                //it is possible that we try to read test file that does not exists(new test file to be read)
            }
            return AllRootObjects;
        }
        /// <summary>
        /// Rewrites each stored name in place into display form: it trims, turns underscores into
        /// spaces and removes .json, so "Line_A.json" becomes "Line A". The FileList entries
        /// themselves change, and the next write of alltestcases.json stores them in this form.
        /// </summary>
        public List<TestCaseFileName> GetTestCaseFileNames()
        {
            for(var i=0; i<FileList.Count; i++)
            {
                var fileName = FileList[i].fileName;
                fileName = fileName.Trim();
                fileName = fileName.Replace("_", " ");
                fileName = fileName.Replace(".json", "");
                FileList[i].fileName = fileName;
            }
            return FileList;
        }

        /// <summary>
        /// The catalog getters return the live lists, not copies, so callers see later rebuilds and
        /// any change they make reaches this class.
        /// </summary>
        public List<Matchingoutput> GetOutputCase()
        {
            return OnlyOutputHMITagList;
        }

        public List<Affectedinput> GetInputCase()
        {
            return OnlyInputsHMITag;
        }

        public List<Analogdevice> GetAnalogCase()
        {
            return OnlyAnalogsHMITag;
        }

        /// <summary>
        /// Only an existing client that reports IsConnected gives true.
        /// </summary>
        public bool GetConnectionStatus()
        {
            if (adsClient != null)
            {
                if (adsClient.IsConnected)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns ADS_FAILED only when DisposeClient throws, and in that case adsClient keeps its
        /// old reference.
        /// </summary>
        public ADSOperationCode DisconnectFromPLC()
        {
            ADSOperationCode operationCode = ADSOperationCode.ADS_FAILED;
            try
            {
                DisposeClient();
                operationCode = ADSOperationCode.ADS_SUCCESS;
                adsClient = null;
            }
            catch (Exception)
            {
                operationCode = ADSOperationCode.ADS_FAILED;
            }
            return operationCode;
        }

        /// <summary>
        /// Stores the connection settings and filters, creates a client only if none exists, hooks
        /// the Connected and DataChange handlers and calls Connect. ADS_SUCCESS only means that
        /// nothing threw; IsPLCConnected and the catalogs are updated later by adsClient_Connected.
        /// On a reused client each call adds both handlers again, while DisposeClient removes one
        /// of each.
        /// </summary>
        public ADSOperationCode ConnectPLC(string plcName,
                                                 string amsNetID,
                                                 int port = 851,
                                                 string input_ = "input",
                                                 string output_ = "output",
                                                 string analog_ = "analog")
        {
            ADSOperationCode operationCode = ADSOperationCode.ADS_FAILED;

            plcLocalName = plcName;
            plcLocalAmsNetId = amsNetID;
            plcPort = port;
            outputFilter = output_;
            inputFilter = input_;
            analogFilter = analog_;

            try
            {
                if (adsClient == null)
                {
                    adsClient = new AdsClient(plcName, amsNetID, port);
                }
                adsClient.SetADSFilter(input_, output_, analog_);
                adsClient.Connected += adsClient_Connected;
                adsClient.DataChange += OnCommClientDataChange;

                adsClient.Connect();

                operationCode = ADSOperationCode.ADS_SUCCESS;
            }
            catch (Exception)
            {
                operationCode = ADSOperationCode.ADS_FAILED;
            }

            return operationCode;
        }

        /// <summary>
        /// Unhooks both handlers and stops the client but keeps the reference; DisconnectFromPLC
        /// also drops it, so the next ConnectPLC builds a new client.
        /// </summary>
        public void DisposeClient()
        {
            if (adsClient != null)
            {
                IsPLCConnected = false;
                adsClient.Connected -= this.adsClient_Connected;
                adsClient.DataChange -= OnCommClientDataChange;
                adsClient.Stop();
            }
        }

        /// <summary>
        /// Returns ADS_FAILED when there is no client or when the client throws. DoChangeInput and
        /// DoChangeAnalogData ignore this result, so a failed write inside a ramp does not stop the
        /// loop.
        /// </summary>
        public ADSOperationCode WriteValue(string tag,
                                           object value)
        {
            ADSOperationCode operationCode =
              ADSOperationCode.ADS_FAILED;

            if (adsClient != null)
            {
                try
                {
                    adsClient.WriteValue(tag, value);
                    operationCode = ADSOperationCode.ADS_SUCCESS;
                }
                catch (Exception)
                {
                    operationCode = ADSOperationCode.ADS_FAILED;
                }
            }

            return operationCode;
        }

        /// <summary>
        /// value is left as passed in when there is no client or when the read throws.
        /// </summary>
        public ADSOperationCode ReadValue(string tag, ref object value)
        {
            ADSOperationCode operationCode =
              ADSOperationCode.ADS_FAILED;

            if (adsClient != null)
            {
                try
                {
                    value = adsClient.ReadValue(tag);
                    operationCode = ADSOperationCode.ADS_SUCCESS;
                }
                catch (Exception)
                {
                    operationCode = ADSOperationCode.ADS_FAILED;
                }
            }
            return operationCode;
        }

        /// <summary>
        /// Returns the first device whose ROOTPATH contains rootPath as a substring, or else adds
        /// and returns a new device with that path. An empty list goes straight to the add. Devices
        /// with an empty ROOTPATH are never matched, and ROOTPATH must be non-null. The whole
        /// lookup runs under myLock.
        /// </summary>
        private Device FindDevice(string rootPath)
        {
            Device targetDevice = null;
            lock (myLock)
            {
                if (DevicesList.Count == 0)
                {
                    targetDevice = new Device();
                    targetDevice.ROOTPATH = rootPath;
                    DevicesList.Add(targetDevice);
                }
                else
                {
                    bool deviceFound = false;
                    foreach (var dev in DevicesList)
                    {
                        if (dev.ROOTPATH.Length > 0)
                        {
                            if (dev.ROOTPATH.Contains(rootPath))
                            {
                                deviceFound = true;
                                targetDevice = dev;
                                break;
                            }
                        }
                    }

                    if (!deviceFound)
                    {
                        targetDevice = new Device();
                        targetDevice.ROOTPATH = rootPath;
                        DevicesList.Add(targetDevice);
                    }
                }
            }

            return targetDevice;

        }

        /// <summary>
        /// Runs on its own thread for one affected input. It waits delay seconds, then writes the
        /// configured value, or in error state writes true for alwaysactive and false for
        /// alwaysinactive (true and then false when both are set). With ignoreCase set nothing is
        /// written. Exceptions, including a failed cast or a null errorinput, are logged and
        /// swallowed.
        /// </summary>
        private void DoChangeInput(Object parameterObj)
        {
            try
            {
                var changeParam = (Affectedinput)parameterObj;
                // delay is in seconds: the default 2 from adsClient_Connected sleeps 2000 ms.
                Thread.Sleep(changeParam.delay * 1000);
                var newValue = changeParam.value;
                var ignoreCase = changeParam.ignoreCase;
                var errorState = changeParam.errorinput.state;
                log.InfoFormat(">DoChangeInput< value = {0}, input = {1}, delay = {2}, errorState = {3}", changeParam.value, changeParam.input, changeParam.delay, errorState);
                if (!errorState && !ignoreCase)
                {
                    WriteValue(changeParam.input, newValue);
                }
                if (errorState && !ignoreCase)
                {
                    if (changeParam.errorinput.alwaysactive)
                    {
                        WriteValue(changeParam.input, true);
                    }
                    if (changeParam.errorinput.alwaysinactive)
                    {
                        WriteValue(changeParam.input, false);
                    }
                }
            }
            catch(Exception exc_)
            {
                log.InfoFormat("Exception in  DoChangeInput = " + exc_.Message);
            }
        }

        /// <summary>
        /// Runs on its own thread for one analog device. It waits delay seconds, then writes to the
        /// upper-cased address for about duration seconds, once every 500 ms, in each mode whose
        /// flag is set. The mode blocks are separate ifs, so several set flags run one after
        /// another on the same thread. Exceptions are logged and swallowed.
        /// </summary>
        private void DoChangeAnalogData(Object parameterObj)
        {
            log.Info("Inside DoChangeAnalogData");
            try
            {
                var changeParam = (Analogdevice)parameterObj;
                Thread.Sleep(changeParam.delay * 1000);
                Random random = new Random();
                var analogDataType = changeParam.analogDataType;
                var maxValue = changeParam.values.max;
                var minValue = changeParam.values.min;
                var keepmiddle = changeParam.keepmiddle;
                var minToMax = changeParam.minToMax;
                var minMaxMin = changeParam.minMaxMin;
                var randomdata = changeParam.erroranalog.randomdata;
                var nodata = changeParam.erroranalog.nodata;
                var errorState = changeParam.erroranalog.state;
                // duration is given in seconds; every loop below compares elapsed milliseconds
                // against this value.
                double durationInMilliseconds = changeParam.duration * 1000;
                // increase should be smart to reach the maximum in given time: one step every tick
                // of this many milliseconds.
                var tickInterval = 500;
                //calculate the increasing ticks based on time
                double durationInTicks = durationInMilliseconds / tickInterval;
                // With the adsClient_Connected defaults, duration 10 gives 10000 ms and 20 ticks,
                // so increment = (16000 - 1200) / 20 = 740 per tick. With duration 0 the guard
                // keeps increment at 0 instead of dividing by zero ticks.
                double increment = 0;
                lock (myLock)
                {
                        if (durationInMilliseconds >= 1)
                        {
                            increment = (maxValue - minValue) / durationInTicks;
                        }
                }
                object valueToWrite_ = 1;
                // Every mode assigns this before using it.
                double valueToIncrement = 5;
                if (keepmiddle && errorState == false)
                {
                    log.Info("DoChangeAnalogData keepMiddle == true && errorState == false");
                    //keep it in the middle entire process
                    valueToIncrement = (maxValue + minValue) / 2;

                    // The midpoint is computed in integer arithmetic before it becomes a double:
                    // 1200 and 16000 give 8600, and 1 and 4 give 2. Codes 1 and 7 write Int16, 2
                    // Int32, 3 Single, 4 double, and 5 and 6 byte; the casts drop any fraction. A
                    // code outside 1 to 7 leaves valueToWrite_ at its previous value, initially a
                    // boxed int 1.
                    if (analogDataType == 1)
                    {
                        valueToWrite_ = (Int16)valueToIncrement;
                    }
                    if (analogDataType == 2)
                    {
                        valueToWrite_ = (Int32)valueToIncrement;
                    }
                    if (analogDataType == 3)
                    {
                        valueToWrite_ = (Single)valueToIncrement;
                    }
                    if (analogDataType == 4)
                    {
                        valueToWrite_ = valueToIncrement;
                    }
                    if (analogDataType == 5)
                    {
                        valueToWrite_ = (byte)valueToIncrement;
                    }
                    if (analogDataType == 6)
                    {
                        valueToWrite_ = (byte)valueToIncrement;
                    }
                    if (analogDataType == 7)
                    {
                        valueToWrite_ = (Int16)valueToIncrement;
                    }

                    // One write goes out before the loop so that the value is set at once.
                    WriteValue(changeParam.address.ToUpper(), valueToWrite_);
                    var dt = DateTime.Now;
                    bool repeaterFinished = false;
                    // The loop writes, checks the elapsed time, then sleeps 500 ms, so it runs at
                    // least once even for duration 0. Duration 10 gives about 21 loop writes after
                    // the initial one.
                    while (!repeaterFinished)
                    {
                        WriteValue(changeParam.address.ToUpper(), valueToWrite_);
                        var dtNow = DateTime.Now;
                        var timeSpan = dtNow - dt;
                        repeaterFinished = (timeSpan.TotalMilliseconds >= durationInMilliseconds);
                        Thread.Sleep(tickInterval);
                    }

                }
                // The no-data error mode holds the minimum for the duration. With duration 0 the
                // loop guard leaves only the initial write.
                if (nodata && errorState == true)
                {
                    log.Info("DoChangeAnalogData noDataFlag == true && errorState == true");
                    valueToIncrement = minValue;

                    if (analogDataType == 1)
                    {
                        valueToWrite_ = (Int16)valueToIncrement;
                    }
                    if (analogDataType == 2)
                    {
                        valueToWrite_ = (Int32)valueToIncrement;
                    }
                    if (analogDataType == 3)
                    {
                        valueToWrite_ = (Single)valueToIncrement;
                    }
                    if (analogDataType == 4)
                    {
                        valueToWrite_ = valueToIncrement;
                    }
                    if (analogDataType == 5)
                    {
                        valueToWrite_ = (byte)valueToIncrement;
                    }
                    if (analogDataType == 6)
                    {
                        valueToWrite_ = (byte)valueToIncrement;
                    }
                    if (analogDataType == 7)
                    {
                        valueToWrite_ = (Int16)valueToIncrement;
                    }
                    WriteValue(changeParam.address.ToUpper(), valueToWrite_);
                    var dt = DateTime.Now;
                    bool repeaterFinished = false;
                    while (!repeaterFinished && durationInMilliseconds>0)
                    {
                        WriteValue(changeParam.address.ToUpper(), valueToWrite_);
                        var dtNow = DateTime.Now;
                        var timeSpan = dtNow - dt;
                        repeaterFinished = (timeSpan.TotalMilliseconds >= durationInMilliseconds);
                        Thread.Sleep(tickInterval);
                    }

                }
                if (randomdata && errorState == true)
                {
                    //randomize data between min and max
                    valueToIncrement = random.Next(minValue, maxValue);
                    // Random.Next includes the minimum and excludes the maximum, so 1200 and 16000
                    // give values from 1200 to 15999, and a fresh value is drawn on every tick. A
                    // minimum above the maximum throws, and the outer catch logs it.
                    if (analogDataType == 1)
                    {
                        valueToWrite_ = (Int16)valueToIncrement;
                    }
                    if (analogDataType == 2)
                    {
                        valueToWrite_ = (Int32)valueToIncrement;
                    }
                    if (analogDataType == 3)
                    {
                        valueToWrite_ = (Single)valueToIncrement;
                    }
                    if (analogDataType == 4)
                    {
                        valueToWrite_ = valueToIncrement;
                    }
                    if (analogDataType == 5)
                    {
                        valueToWrite_ = (byte)valueToIncrement;
                    }
                    if (analogDataType == 6)
                    {
                        valueToWrite_ = (byte)valueToIncrement;
                    }
                    if (analogDataType == 7)
                    {
                        valueToWrite_ = (Int16)valueToIncrement;
                    }
                    WriteValue(changeParam.address.ToUpper(), valueToWrite_);
                    var dt = DateTime.Now;
                    bool repeaterFinished = false;
                    while (!repeaterFinished && durationInMilliseconds > 0)
                    {
                        valueToIncrement = random.Next(minValue, maxValue);
                        if (analogDataType == 1)
                        {
                            valueToWrite_ = (Int16)valueToIncrement;
                        }
                        if (analogDataType == 2)
                        {
                            valueToWrite_ = (Int32)valueToIncrement;
                        }
                        if (analogDataType == 3)
                        {
                            valueToWrite_ = (Single)valueToIncrement;
                        }
                        if (analogDataType == 4)
                        {
                            valueToWrite_ = valueToIncrement;
                        }
                        if (analogDataType == 5)
                        {
                            valueToWrite_ = (byte)valueToIncrement;
                        }
                        if (analogDataType == 6)
                        {
                            valueToWrite_ = (byte)valueToIncrement;
                        }
                        if (analogDataType == 7)
                        {
                            valueToWrite_ = (Int16)valueToIncrement;
                        }
                        WriteValue(changeParam.address.ToUpper(), valueToWrite_);
                        var dtNow = DateTime.Now;
                        var timeSpan = dtNow - dt;
                        repeaterFinished = (timeSpan.TotalMilliseconds >= durationInMilliseconds);
                        Thread.Sleep(tickInterval);
                    }

                }
                // Ramp up: starts at the minimum and adds increment on each tick. With the
                // defaults this gives 1200, 1940, 2680 and so on, about 16000 after 20 ticks. The
                // loop stops on elapsed time, not on the value reached.
                if (minToMax && errorState == false)
                {
                    log.Info("DoChangeAnalogData minToMax == true && errorState == false");
                    valueToIncrement = minValue;
                    //it is possible that duration may be zero, write one initial value to be have a right one as soon as possible!
                    if (analogDataType == 1)
                    {
                        valueToWrite_ = (Int16)valueToIncrement;
                    }
                    if (analogDataType == 2)
                    {
                        valueToWrite_ = (Int32)valueToIncrement;
                    }
                    if (analogDataType == 3)
                    {
                        valueToWrite_ = (Single)valueToIncrement;
                    }
                    if (analogDataType == 4)
                    {
                        valueToWrite_ = valueToIncrement;
                    }
                    if (analogDataType == 5)
                    {
                        valueToWrite_ = (byte)valueToIncrement;
                    }
                    if (analogDataType == 6)
                    {
                        valueToWrite_ = (byte)valueToIncrement;
                    }
                    if (analogDataType == 7)
                    {
                        valueToWrite_ = (Int16)valueToIncrement;
                    }
                    WriteValue(changeParam.address.ToUpper(), valueToWrite_);
                    var dt = DateTime.Now;
                    bool repeaterFinished = false;
                    while (!repeaterFinished && durationInMilliseconds > 0)
                    {
                        valueToIncrement += increment;
                        if (analogDataType == 1)
                        {
                            valueToWrite_ = (Int16)valueToIncrement;
                        }
                        if (analogDataType == 2)
                        {
                            valueToWrite_ = (Int32)valueToIncrement;
                        }
                        if (analogDataType == 3)
                        {
                            valueToWrite_ = (Single)valueToIncrement;
                        }
                        if (analogDataType == 4)
                        {
                            valueToWrite_ = valueToIncrement;
                        }
                        if (analogDataType == 5)
                        {
                            valueToWrite_ = (byte)valueToIncrement;
                        }
                        if (analogDataType == 6)
                        {
                            valueToWrite_ = (byte)valueToIncrement;
                        }
                        if (analogDataType == 7)
                        {
                            valueToWrite_ = (Int16)valueToIncrement;
                        }

                        WriteValue(changeParam.address.ToUpper(), valueToWrite_);
                        var dtNow = DateTime.Now;
                        var timeSpan = dtNow - dt;
                        repeaterFinished = (timeSpan.TotalMilliseconds >= durationInMilliseconds);
                        Thread.Sleep(tickInterval);
                    }

                }
                if (minMaxMin && errorState == false)
                {
                    log.Info("DoChangeAnalogData minToMax == true && errorState == false");
                    // Each half gets half of the duration, while increment keeps the value
                    // computed from the full duration. With duration 10 each half lasts 5000 ms
                    // and steps 740 per tick.
                    durationInMilliseconds = durationInMilliseconds / 2;
                    valueToIncrement = minValue;
                    //it is possible that duration may be zero, write one initial value to be have a right one as soon as possible!
                    if (analogDataType == 1)
                    {
                        valueToWrite_ = (Int16)valueToIncrement;
                    }
                    if (analogDataType == 2)
                    {
                        valueToWrite_ = (Int32)valueToIncrement;
                    }
                    if (analogDataType == 3)
                    {
                        valueToWrite_ = (Single)valueToIncrement;
                    }
                    if (analogDataType == 4)
                    {
                        valueToWrite_ = valueToIncrement;
                    }
                    if (analogDataType == 5)
                    {
                        valueToWrite_ = (byte)valueToIncrement;
                    }
                    if (analogDataType == 6)
                    {
                        valueToWrite_ = (byte)valueToIncrement;
                    }
                    if (analogDataType == 7)
                    {
                        valueToWrite_ = (Int16)valueToIncrement;
                    }
                    WriteValue(changeParam.address.ToUpper(), valueToWrite_);
                    var dt = DateTime.Now;
                    bool repeaterFinished = false;
                    while (!repeaterFinished && durationInMilliseconds > 0)
                    {
                        valueToIncrement += increment;
                        if (analogDataType == 1)
                        {
                            valueToWrite_ = (Int16)valueToIncrement;
                        }
                        if (analogDataType == 2)
                        {
                            valueToWrite_ = (Int32)valueToIncrement;
                        }
                        if (analogDataType == 3)
                        {
                            valueToWrite_ = (Single)valueToIncrement;
                        }
                        if (analogDataType == 4)
                        {
                            valueToWrite_ = valueToIncrement;
                        }
                        if (analogDataType == 5)
                        {
                            valueToWrite_ = (byte)valueToIncrement;
                        }
                        if (analogDataType == 6)
                        {
                            valueToWrite_ = (byte)valueToIncrement;
                        }
                        if (analogDataType == 7)
                        {
                            valueToWrite_ = (Int16)valueToIncrement;
                        }

                        WriteValue(changeParam.address.ToUpper(), valueToWrite_);
                        var dtNow = DateTime.Now;
                        var timeSpan = dtNow - dt;
                        repeaterFinished = (timeSpan.TotalMilliseconds >= durationInMilliseconds);
                        Thread.Sleep(tickInterval);
                    }
                    // Second half: the timer restarts and the same step is subtracted on each
                    // tick, starting from wherever the ramp up ended.
                    repeaterFinished = false;
                    dt = DateTime.Now;
                    while (!repeaterFinished && durationInMilliseconds > 0)
                    {
                        valueToIncrement -= increment;
                        if (analogDataType == 1)
                        {
                            valueToWrite_ = (Int16)valueToIncrement;
                        }
                        if (analogDataType == 2)
                        {
                            valueToWrite_ = (Int32)valueToIncrement;
                        }
                        if (analogDataType == 3)
                        {
                            valueToWrite_ = (Single)valueToIncrement;
                        }
                        if (analogDataType == 4)
                        {
                            valueToWrite_ = valueToIncrement;
                        }
                        if (analogDataType == 5)
                        {
                            valueToWrite_ = (byte)valueToIncrement;
                        }
                        if (analogDataType == 6)
                        {
                            valueToWrite_ = (byte)valueToIncrement;
                        }
                        if (analogDataType == 7)
                        {
                            valueToWrite_ = (Int16)valueToIncrement;
                        }
                        WriteValue(changeParam.address.ToUpper(), valueToWrite_);
                        var dtNow = DateTime.Now;
                        var timeSpan = dtNow - dt;
                        repeaterFinished = (timeSpan.TotalMilliseconds >= durationInMilliseconds);
                        Thread.Sleep(tickInterval);
                    }
                }

            }
            catch(Exception exc_)
            {
                log.InfoFormat("Exception in  DoChangeAnalogData = " + exc_.Message);
            }
        }

        /// <summary>
        /// True when any pending root has an output whose upper-cased name equals currentTag and
        /// whose state equals matchingstate. currentTag is not upper-cased here, so only an
        /// upper-case tag can match.
        /// </summary>
        private bool IsThereMatchingOutput(string currentTag, bool matchingstate)
        {
            bool retVal = false;
            for (int i = 0; i < PendingRootObjects.Count; i++)
            {
                List<Matchingoutput> matching = PendingRootObjects[i].matchingoutputs;
                foreach (var match in matching)
                {
                    if (match.output.ToUpper().CompareTo(currentTag) == 0 && match.matchingstate == matchingstate)
                    {
                        retVal = true;
                        return retVal;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Same search as above without the state check. currentTag again has to be upper case to
        /// match.
        /// </summary>
        private bool IsTagAlreadyAdded(string currentTag)
        {
            bool retVal = false;
            for (int i = 0; i < PendingRootObjects.Count; i++)
            {
                List<Matchingoutput> matching = PendingRootObjects[i].matchingoutputs;
                foreach (var match in matching)
                {
                    if (match.output.ToUpper().CompareTo(currentTag) == 0)
                    {
                        retVal = true;
                        return retVal;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Upper-cases both sides, so currentTag may be passed in any case.
        /// </summary>
        private bool IsTagAlreadyAdded(string currentTag, bool outputValue)
        {
            bool retVal = false;
            for (int i = 0; i < PendingRootObjects.Count; i++)
            {
                List<Matchingoutput> matching = PendingRootObjects[i].matchingoutputs;
                foreach (var match in matching)
                {
                    if (match.output.ToUpper().CompareTo(currentTag.ToUpper()) == 0 && match.matchingstate == outputValue)
                    {
                        retVal = true;
                        return retVal;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Finds the first pending root holding the given output in the given state, then copies
        /// currentvalue, notified and matchingstate position by position from all of that root's
        /// outputs into matchingoutputs. matchingoutputs must have at least as many entries as that
        /// root's list, or the indexer throws.
        /// </summary>
        private void CopyOtherOutputProperties(List<Matchingoutput> matchingoutputs, string matchingoutput, bool matchingState)
        {
            for (int i = 0; i < PendingRootObjects.Count; i++)
            {
                List<Matchingoutput> matching = PendingRootObjects[i].matchingoutputs;
                //while looping inside we save the loop and return the heler while
                //still we are keeping it simple and looping one more time maybe we can do it instantly!
                for (int j = 0; j < matching.Count; j++)
                {
                    if (matching[j].output.ToUpper().CompareTo(matchingoutput.ToUpper()) == 0 && matching[j].matchingstate == matchingState)
                    {
                        for (int k = 0; k < matching.Count; k++)
                        {
                            matchingoutputs[k].currentvalue = matching[k].currentvalue;
                            matchingoutputs[k].notified = matching[k].notified;
                            matchingoutputs[k].matchingstate = matching[k].matchingstate;
                        }
                        return;
                    }
                }
            }
        }


        /// <summary>
        /// Sets notified on the first output in the pending roots whose upper-cased name equals
        /// currentTag, then stops searching. The break ends the inner loop and the finish flag ends
        /// the outer one.
        /// </summary>
        private void UpdateNotifiedFlag(string currentTag)
        {
            bool finish = false;
            for (int i = 0; i < PendingRootObjects.Count; i++)
            {
                List<Matchingoutput> matching = PendingRootObjects[i].matchingoutputs;
                foreach (var match in matching)
                {
                    if (match.output.ToUpper().CompareTo(currentTag) == 0)
                    {
                        match.notified = true;
                        finish = true;
                        break;
                    }
                }
                if (finish)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Callback signatures for a changed tag value and for a change in the PLC connection
        /// state.
        /// </summary>
        public delegate void DataHasUpdated(DataValue change);
        public delegate void PLCConnectionStatusChanged(bool connected);

        /// <summary>
        /// Called by the client on every change of connection state, and it always updates
        /// IsPLCConnected. Only a connect event from a client whose identifier contains
        /// plcLocalName rebuilds the catalogs. That path loads the PLC variables, subscribes to
        /// them, sorts each one by its comment and writes the three catalog files.
        /// </summary>
        private void adsClient_Connected(ICommunicationClient client, bool isConnected)
        {

            log.InfoFormat("#1 adsClient_Connected adsClient_Connected  = {0}, plcLocalName = {1}", isConnected, plcLocalName);
            bool reCreatelist = false;
            lock (myLock)
            {
                IsPLCConnected = isConnected;
            }

            if (client.Identifier.Contains(plcLocalName) && isConnected)
            {
                log.InfoFormat("# 2 adsClient_Connected adsClient_Connected  = {0}, plcLocalName = {1}", isConnected, plcLocalName);
                List<VariableInfo> variables = adsClient.LoadVariableInfos();
                // A failed subscription is ignored, and the catalogs are still rebuilt.
                try
                {
                    ((AdsClient)client).SubscribeToAllAvailable();
                }
                catch (Exception)
                {
                }

                // When the PLC returns no variables, the old catalogs and their files stay as they
                // were.
                if (variables.Count > 0)
                {
                    reCreatelist = true;
                    OnlyInputsHMITag.Clear();
                    OnlyOutputHMITagList.Clear();
                    OnlyAnalogsHMITag.Clear();
                }

                foreach (VariableInfo variable in variables)
                {
                    // When a comment contains more than one filter word, input wins over output
                    // and output over analog. Comment must be non-null, or this handler throws.
                    if (variable.Comment.ToUpper().Contains(inputFilter.ToUpper()))
                    {
                        var newItemInput = new Affectedinput();
                        newItemInput.errorinput = new Errorinput();
                        newItemInput.errorinput.state = false;
                        newItemInput.errorinput.alwaysactive = false;
                        newItemInput.errorinput.alwaysinactive = false;
                        newItemInput.alreadyUsed = false;
                        newItemInput.ignoreCase = false;
                        // Defaults for a new input: drive it to true 2 seconds after its output
                        // matches, with no error mode.
                        newItemInput.delay = 2;
                        newItemInput.value = true;
                        newItemInput.input = variable.Name;

                        OnlyInputsHMITag.Add(newItemInput);
                        AllRawInputs.Add(newItemInput);
                    }
                    else if (variable.Comment.ToUpper().Contains(outputFilter.ToUpper()))
                    {

                        // Each output gets two entries, one per matching state, so a case can
                        // react to the tag turning on or turning off.
                        var newItemOutput = new Matchingoutput();
                        newItemOutput.alreadyUsed = false;
                        newItemOutput.output = variable.Name;
                        newItemOutput.comment = "This is output comment, add some thing useful";
                        newItemOutput.matchingstate = true;
                        newItemOutput.ignoreCase = false;
                        OnlyOutputHMITagList.Add(newItemOutput);
                        AllRawOutputs.Add(newItemOutput);
                        //duplicate the out put but this time with false value and different comment!
                        var newItemOutputOff = new Matchingoutput();
                        newItemOutputOff.alreadyUsed = false;
                        newItemOutputOff.output = variable.Name;
                        newItemOutputOff.comment = "Comment when the output is off";
                        newItemOutputOff.matchingstate = false;
                        newItemOutputOff.ignoreCase = false;
                        OnlyOutputHMITagList.Add(newItemOutputOff);
                        AllRawOutputs.Add(newItemOutputOff);
                    }
                    else if (variable.Comment.ToUpper().Contains(analogFilter.ToUpper()))
                    {

                        var newItemAnalog = new Analogdevice();
                        newItemAnalog.address = variable.Name;
                        // Analog defaults: hold the midpoint of 1200..16000 for 10 seconds after a
                        // 2 second delay.
                        newItemAnalog.duration = 10;
                        newItemAnalog.dataprocessed = false;
                        newItemAnalog.keepmiddle = true;
                        newItemAnalog.minToMax = false;
                        newItemAnalog.minMaxMin = false;
                        newItemAnalog.alreadyUsed = false;
                        newItemAnalog.delay = 2;
                        newItemAnalog.values = new Values();
                        newItemAnalog.values.max = 16000;
                        newItemAnalog.values.min = 1200;

                        // The client's data type code is stored unchanged, and DoChangeAnalogData
                        // uses it to pick the type that is written.
                        newItemAnalog.analogDataType = ((int)variable.Datatype);
                        log.InfoFormat("analog.analogDataType found = {0}", (int)variable.Datatype);
                        newItemAnalog.erroranalog = new Erroranalog();
                        newItemAnalog.erroranalog.nodata = false;
                        newItemAnalog.erroranalog.randomdata = false;
                        newItemAnalog.erroranalog.state = false;
                        newItemAnalog.comment = "some comment ";


                        OnlyAnalogsHMITag.Add(newItemAnalog);
                        AllRawAnalogs.Add(newItemAnalog);
                    }
                    else
                    {
                        log.InfoFormat("Not interested variable Name = {0}", variable.Name);
                    }

                }

                // The files are rewritten only when the PLC returned variables, and InitDriver
                // reads them back on the next start.
                if (reCreatelist == true)
                {
                    log.InfoFormat("adsClient_Connected all list are being added to file out = {0}, in = {1},  ana = {2}", OnlyOutputHMITagList.Count, OnlyInputsHMITag.Count, OnlyAnalogsHMITag.Count);
                    using (StreamWriter sw_ = new StreamWriter(_adsModulePath + OnlyOutputHMITagFile))
                    {
                        sw_.Write(Newtonsoft.Json.JsonConvert.SerializeObject(OnlyOutputHMITagList));
                    }
                    using (StreamWriter sw_ = new StreamWriter(_adsModulePath + OnlyInputsHMITagFile))
                    {
                        sw_.Write(Newtonsoft.Json.JsonConvert.SerializeObject(OnlyInputsHMITag));
                    }
                    using (StreamWriter sw_ = new StreamWriter(_adsModulePath + OnlyAnalogsHMITagFile))
                    {
                        sw_.Write(Newtonsoft.Json.JsonConvert.SerializeObject(OnlyAnalogsHMITag));
                    }
                }
            }
        }

       

        /// <summary>
        /// Runs for each subscribed tag change. For every loaded root whose output equals the tag,
        /// ignoring case, in the same state as the new value, it starts one thread per affected
        /// input and one per analog device. Nothing happens before SetCurrentTestFileName has
        /// started the test.
        /// </summary>
        private void OnCommClientDataChange(ICommunicationClient client, DataValue change)
        {
            log.InfoFormat("OnCommClientDataChange Tag changed = {0}, value = {1}, AllRootObjects Count = {2} ", change.Tag, change.Value.ToString(), AllRootObjects.Count);

            if (!hastestStarted)
            {
                log.Info("OnCommClientDataChange hastestStarted is false, returning! not continueing test");
                return;
            }
            var incomingTag = change.Tag.ToUpper();
            // The new value must be a boxed bool; any other type throws at this cast.
            bool outputValue = (bool)change.Value;

            log.InfoFormat("AllRootObjects Count = {0} ", AllRootObjects.Count);
            foreach (var item in AllRootObjects)
            {
                foreach (var out_ in item.matchingoutputs)
                {
                    if (out_.output.ToUpper().CompareTo(incomingTag.ToUpper()) == 0 && out_.matchingstate == outputValue)
                    {
                        //if condition ok, we do the work
                        if (item.affectedinputs != null && item.affectedinputs.Count > 0)
                        {
                            foreach (var affectedInput in item.affectedinputs)
                            {
                                // Inputs with a name of five characters or fewer, or with
                                // dataprocessed set, are skipped.
                                if (affectedInput.input != null && affectedInput.input.Length > 5 && !affectedInput.dataprocessed)
                                {
                                    log.InfoFormat("Updating input = {0}, output = {1}, notified = {2}, currentvalue = {3} ", affectedInput.input, out_.output, out_.notified, out_.currentvalue);
                                    // In C# 5 and later foreach gives each iteration its own
                                    // affectedInput, so each thread receives its own input.
                                    new Thread(delegate ()
                                    {
                                        DoChangeInput(affectedInput);
                                    }).Start();
                                    affectedInput.dataprocessed = false;
                                    out_.notified = false;
                                    // The pause blocks this handler: a matching root with three
                                    // inputs and two analog devices holds back the next tag check
                                    // by about half a second.
                                    Thread.Sleep(100);
                                }

                            }
                        }
                        if (item.analogdevices != null && item.analogdevices.Count > 0)
                        {
                            log.InfoFormat("item.analogdevices not null count = {0} ", item.analogdevices.Count);
                            foreach (var analogDevice in item.analogdevices)
                            {
                                log.InfoFormat("item2 analogdevices address = {0},  = {1} ", analogDevice.address, analogDevice.analogDataType);
                                // Same filter as for inputs: an address of five characters or
                                // fewer, or dataprocessed set, is skipped.
                                if (analogDevice.address != null && analogDevice.address.Length > 5 && !analogDevice.dataprocessed)
                                {
                                    log.InfoFormat("Updating analog data  = {0}, output = {1}, notified = {2}, currentvalue = {3}, type = {4} ", analogDevice.address, out_.output, out_.notified, out_.currentvalue, analogDevice.analogDataType);
                                    // Each analog thread runs for its delay plus its duration, in
                                    // parallel with the input threads. Threads created this way
                                    // are foreground threads and keep the process alive until they
                                    // finish.
                                    new Thread(delegate ()
                                    {
                                        DoChangeAnalogData(analogDevice);
                                    }).Start();
                                    analogDevice.dataprocessed = false;
                                    out_.notified = false;
                                    Thread.Sleep(100); 
                                }

                            }
                        }
                        else
                        {
                            log.InfoFormat("item.analogdevices null  or count 0 ");
                        }
                    }
                    else
                    {
                        log.InfoFormat("Output tag or current value does not match {0}, {1}", out_.output, outputValue);
                    }
                }

            }
            
            
            log.InfoFormat(" Data processed AllRootObjects.Count {0} ", AllRootObjects.Count);
        }
    }
}
