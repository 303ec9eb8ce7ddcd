/*
 * Connects to a TwinCAT PLC over ADS, loads its symbol table, and reports value changes to
 * DataChange subscribers. LoadVariableInfos walks every non-pointer symbol and keeps those whose
 * comment contains one of the input, output or analog filter words, keyed by upper-case name.
 * Subscribe then either adds a ValueWatcher to a polled list or registers an ADS device
 * notification. A background watcher thread started by Connect creates and recreates the
 * TcAdsClient, reads up to 1024 watchers at a time in one ReadWrite call, and raises DataChange
 * for values that differ from the previous read. The watchers list and client rebuilds are guarded
 * by watcherLock, and the set of subscribed tags by availableLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using TwinCAT.Ads;
using log4net;

namespace ADSTestDriver
{
    public class AdsClient : CommunicationClientBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set on every pass of the watcher loop once a client exists or the loop is stopping; only
        /// Initialize waits on it.
        /// </summary>
        private AutoResetEvent initializeComplete = new AutoResetEvent(false);
        private AdsStream adsStream;
        /// <summary>
        /// Flat list of all non-pointer symbols, parents before their sub-symbols; built once and
        /// reused unless a reload is forced.
        /// </summary>
        private List<AdsSymbolInfo> adsSymbolInfos;
        private TcAdsClient client;
        /// <summary>
        /// Subscribed tags keyed by the Address of the AdsTag built in Subscribe, so a tag is
        /// watched or notified at most once.
        /// </summary>
        private Dictionary<string, ServerTag> availableTags = new Dictionary<string, ServerTag>();
        private object availableLock = new object();

        /// <summary>
        /// Starts true and nothing in this class changes it, so Initialize always starts the
        /// watcher thread.
        /// </summary>
        private bool isPolling = true;
        /// <summary>
        /// Maps an ADS notification handle to its tag so OnNotification can name the tag; written
        /// by Subscribe and read on the ADS callback thread.
        /// </summary>
        private IDictionary<int, string> notificationHandles = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// Null until LoadVariableInfos runs; keys are upper-case symbol names, and the lookups
        /// that use ToUpper depend on that.
        /// </summary>
        private IDictionary<string, VariableInfo> variableInfos;

        /// <summary>
        /// Largest number of watchers sent in a single ReadWrite request; larger lists are split
        /// into several requests per pass.
        /// </summary>
        private const int ADS_READ_BLOCKSIZE = 1024;
        /// <summary>
        /// Pause in milliseconds between watcher passes, and after an exception in a pass.
        /// </summary>
        private const int ADS_READ_DELAY = 500;

        /// <summary>
        /// Keyed by the tag exactly as the caller passed it, while the handle is created from the
        /// upper-case name, so two spellings of one tag get two handles.
        /// </summary>
        private Dictionary<string, int> variableHandles = new Dictionary<string, int>();
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while the watcher thread reads it
        /// in its loop conditions.
        /// </summary>
        private volatile bool runWatcherThread = true;
        /// <summary>
        /// Held while the watcher list is changed, while handles are rebuilt in CreateClient, and
        /// for the whole read of a pass.
        /// </summary>
        private object watcherLock = new object();
        private Thread watcherThread;
        /// <summary>
        /// Polled variables; their order fixes the order of the request and reply records in
        /// BlockRead.
        /// </summary>
        private List<ValueWatcher> watchers = new List<ValueWatcher>();

        public override bool IsConnected { get; protected set; }

        public string AmsNetId { get; set; }

        public int Port { get; set; }

        public override event ClientConnectedEventHandler Connected;
        public override event DataChangeNotificationEventHandler DataChange;

        /// <summary>
        /// Filter words are matched case-insensitively against symbol comments: both sides are
        /// upper-cased before Contains.
        /// </summary>
        private string outputFilter = "output";
        private string inputFilter = "input";
        private string analogFilter = "analog";
        /// <summary>
        /// Only affects later loads: LoadVariableInfos keeps its cached result unless called with
        /// forceReload true.
        /// </summary>
        public void SetADSFilter(string input_, string output_, string analog_)
        {
            outputFilter = output_;
            inputFilter = input_;
            analogFilter = analog_;
        }

        private string identifier = "default";
        public AdsClient(string identifier, string amsNetId, int port)
        {
            this.identifier = identifier;
            AmsNetId = amsNetId;
            Port = port;
        }

        /// <summary>
        /// Returns after Initialize has started the watcher and waited up to 5 seconds for it to
        /// have a client; the connection itself is made on the watcher thread.
        /// </summary>
        public void Connect()
        {
            try
            {
                Initialize();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// This lookup, GetSizeForTag and GetArrayLengthForTag use the tag in upper case, as the
        /// keys are stored. GetVariableInfos looks the tag up exactly as given.
        /// </summary>
        public override Type GetTypeForTag(string tag)
        {
            VariableInfo variableInfo = null;
            if (variableInfos.TryGetValue(tag.ToUpper(), out variableInfo))
                return variableInfo.SystemType;
            throw new ApplicationException("Type requested for unknown tag " + tag);
        }

        /// <summary>
        /// Size is the total byte size of the symbol, so an array of 10 INT32 reports 40; Subscribe
        /// uses it as the number of bytes to read per poll.
        /// </summary>
        public int GetSizeForTag(string tag)
        {
            VariableInfo variableInfo = null;
            if (variableInfos.TryGetValue(tag.ToUpper(), out variableInfo))
                return variableInfo.Size;
            throw new ApplicationException("Size requested for unknown tag " + tag);
        }

        /// <summary>
        /// Looks each tag up with its exact case and adds null for unknown tags, so the result
        /// lines up index by index with the input; before any load it returns an empty list.
        /// </summary>
        public override List<VariableInfo> GetVariableInfos(List<string> tags)
        {
            List<VariableInfo> outInfos = new List<VariableInfo>();
            if (variableInfos != null)
            {
                foreach (string tag in tags)
                {
                    VariableInfo vi = null;
                    variableInfos.TryGetValue(tag, out vi);
                    outInfos.Add(vi);
                }
            }
            return outInfos;
        }

        /// <summary>
        /// Thrown by GetValueFromStream for a type it cannot read; the watcher loop catches it and
        /// skips that watcher's bytes.
        /// </summary>
        public class UnsupportedTypeException : Exception
        {
            public UnsupportedTypeException(string p):base(p)
            {

            }
        }

        /// <summary>
        /// Determines if the specified type is supported by TwinCAT's ADS method ReadAny() which is used
        /// when operations are performed on directly addressed ADS variables
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool IsSupportedByReadAny(Type type)
        {
            // The nine types accepted here are the same nine that GetValueFromStream can read from
            // a polled block, so tags passing this test can be polled.
            if (type.Equals(typeof(UInt32)))
                return true;
            else if (type.Equals(typeof(Int32)))
                return true;
            else if (type.Equals(typeof(UInt16)))
                return true;
            else if (type.Equals(typeof(Int16)))
                return true;
            else if (type.Equals(typeof(Byte)))
                return true;
            else if (type.Equals(typeof(Double)))
                return true;
            else if (type.Equals(typeof(float)))
                return true;
            else if (type.Equals(typeof(bool)))
                return true;
            else if (type.Equals(typeof(sbyte)))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Loads on the first call only; later calls return the cached entries.
        /// </summary>
        public List<VariableInfo> LoadVariableInfos()
        {
            return LoadVariableInfos(false);
        }

        /// <summary>
        /// Needs a connected client, since LoadAdsSymbolInfos asks it for the symbol loader when
        /// nothing is cached.
        /// </summary>
        public List<VariableInfo> LoadVariableInfos(bool forceReload)
        {
            if ((variableInfos == null) | forceReload)
            {
                List<AdsSymbolInfo> symInfos = LoadAdsSymbolInfos(forceReload);
                // A new dictionary replaces the old one, so a forced reload also drops entries
                // whose symbols are gone.
                variableInfos = new ConcurrentDictionary<string, VariableInfo>();
                foreach (AdsSymbolInfo item in symInfos)
                {
                    try
                    {
                        bool bAddTag = false;
                        // A symbol with a null Comment throws here and is skipped by the empty
                        // catch, as is a second symbol whose upper-case name duplicates an earlier
                        // one, so the first one is kept.
                        string comment = item.Comment.ToUpper();
                        //if in or outgoing signal
                        if (comment.Contains(inputFilter.ToUpper()) || comment.Contains(outputFilter.ToUpper()) || comment.Contains(analogFilter.ToUpper()))
                        {
                            bAddTag = true;
                        }
                        if (bAddTag)
                        {
                            // The first constructor argument is the element count from
                            // CalculateArraySize, which the watcher loop uses to choose between
                            // skipping, a scalar and an array.
                            variableInfos.Add(item.Name.ToUpper(), new VariableInfo(CalculateArraySize(item.Name, item.Datatype, item.Size), item.Comment, ToVariableInfoDataType(item.Datatype), item.IndexGroup, item.IndexOffset, item.Name.ToUpper(), item.ShortName, item.Size, item.SubSymbolCount, item.Type));                           
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            // Returns a snapshot list; later reloads do not change it.
            return variableInfos.Values.ToList();
        }

        /// <summary>
        /// Divides the symbol's byte size by its element size, e.g. 40 bytes of INT32 gives 10 and
        /// 4 bytes gives 1; 6 bytes of INT32 is not a whole number of elements and gives 0, as does
        /// any type whose element size is 0.
        /// </summary>
        private int CalculateArraySize(string name, AdsDatatypeId dataType, int size)
        {
            int ret = 0;
            int dataTypeByteSize = GetDataTypeSize(dataType);
            if (dataTypeByteSize != 0)
            {
                if (size % dataTypeByteSize==0)
                {
                    ret = size / dataTypeByteSize;
                }
            }
            return ret;
        }
        /// <summary>
        /// Element size in bytes; strings, bits and BigType count as 1, so a string's array size
        /// becomes its byte length, and types without a size here return 0.
        /// </summary>
        private int GetDataTypeSize(AdsDatatypeId datatype)
        {
            switch (datatype)
            {
                
                case AdsDatatypeId.AdsDatatypeIntError:
                    return 0;
                case AdsDatatypeId.AdsDatatypeInt16:
                    return 2;
                case AdsDatatypeId.AdsDatatypeInt32:
                    return 4;
                case AdsDatatypeId.AdsDatatypeReal32:
                    return 4;
                case AdsDatatypeId.AdsDatatypeReal64:
                    return 8;
                case AdsDatatypeId.AdsDatatypeInt8:
                    return 1;

                case AdsDatatypeId.AdsDatatypeUInt8:
                    return 1;

                case AdsDatatypeId.AdsDatatypeUInt16:
                    return 2;

                case AdsDatatypeId.AdsDatatypeUInt32:
                    return 4;

                case AdsDatatypeId.AdsDatatypeUInt64:
                    return 8;
                case AdsDatatypeId.AdsDatatypeInt64:
                    return 8;
                case AdsDatatypeId.AdsDatatypeString:
                    return 1;

                case AdsDatatypeId.AdsDatatypeWString:
                    return 1;

                case AdsDatatypeId.AdsDatatypeReal80:
                    return 0;

                case AdsDatatypeId.AdsDatatypeBit:
                    return 1;
                case AdsDatatypeId.AdsDatatypeMaxTypes:
                    return 0;
                case AdsDatatypeId.AdsDatatypeBigType:
                    return 1;

                default:
                    break;
            }
            return 0;
        }

        public List<VariableInfo> LoadVariableInfos(string filter)
        {
            return LoadVariableInfos(false);
        }

        /// <summary>
        /// Creates or reuses a handle and reads the value with the type from the symbol table;
        /// GetTypeForTag throws for a tag that was not loaded.
        /// </summary>
        public override object ReadValue(string tag)
        {
            int varHandle = GetHandle(tag);
            Type type = GetTypeForTag(tag);
            return client.ReadAny(varHandle, type);
        }

        /// <summary>
        /// Clearing runWatcherThread ends the watcher loop after its current pass; notification and
        /// variable handles are deleted before the client is disposed because they belong to that
        /// connection.
        /// </summary>
        public override void Stop()
        {
            runWatcherThread = false;

            if (client != null)
            {
                foreach (int notiHandle in notificationHandles.Keys)
                {
                    client.DeleteDeviceNotification(notiHandle);
                }
                foreach (int varHandle in variableHandles.Values)
                {
                    client.DeleteVariableHandle(varHandle);
                }
                client.Dispose();
            }

            // During this 2 second pause the watcher thread, which sleeps 500 ms between passes,
            // normally reaches its loop check; IsConnected is cleared only afterwards.
            System.Threading.Thread.Sleep(2000);
            IsConnected = false;
        }

        /// <summary>
        /// Element count from CalculateArraySize: 0 makes the watcher skip the value, 1 reads a
        /// scalar, and anything more builds an array.
        /// </summary>
        private int GetArrayLengthForTag(string tag)
        {
            VariableInfo variableInfo = null;
            if (variableInfos.TryGetValue(tag.ToUpper(), out variableInfo))
                return variableInfo.ArraySize;
            throw new System.ApplicationException("Array length requested for unknown tag " + tag);
        }
        
        /// <summary>
        /// WriteValue
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="value"></param>
        public override void WriteValue(string tag, object value)
        {
            // WriteAny writes the value's own binary form, so its runtime type has to match the
            // PLC variable's size.
            int varHandle = GetHandle(tag);
            client.WriteAny(varHandle, value);
        }

        /// <summary>
        /// Unlike the lookups above, the name is not upper-cased, so it must be passed in upper
        /// case to match a key.
        /// </summary>
        public VariableInfo GetCurrentCollectionIndex(string variableName)
        {
            VariableInfo variableInfo = null;
            if (variableInfos.TryGetValue(variableName, out variableInfo))
                return variableInfo;
            throw new System.ApplicationException("Array length requested for unknown tag " + variableName);
        }

        /// <summary>
        /// Writes by index group and offset rather than by handle, giving the string's character
        /// count as the length argument.
        /// </summary>
        public override void WriteAnyStringValue(string plcId, long indexGroup, long indexOffSet, string value)
        {
            client.WriteAny(indexGroup, indexOffSet, value, new int[] { value.Length });
        }

        /// <summary>
        /// Handles are cached per tag and created on first use; DisposeClient and the watcher's
        /// error path clear the cache because handles are only valid for the client that made them.
        /// </summary>
        private int GetHandle(string tag)
        {
            int handle = 0;
            if (!variableHandles.ContainsKey(tag))
            {
                handle = client.CreateVariableHandle(tag.ToUpper());
                variableHandles.Add(tag, handle);
            }
            else
                handle = variableHandles[tag];
            return handle;
        }

        /// <summary>
        /// The watcher thread owns client creation; this method only waits for its first signal, up
        /// to 5000 ms, and then reports connected whether the wait ended by the signal or by the
        /// timeout.
        /// </summary>
        private void Initialize()
        {
            if (isPolling)
            {
                watcherThread = new Thread(WatcherTimerCallback);
                watcherThread.Start();
                initializeComplete.WaitOne(5000);
            }

            IsConnected = true;
            if (Connected != null)
                Connected(this, IsConnected);
        }

        /// <summary>
        /// The non-short-circuit | evaluates both sides, which has no side effects here.
        /// </summary>
        private List<AdsSymbolInfo> LoadAdsSymbolInfos(bool forceReload)
        {
            if (adsSymbolInfos == null | forceReload)
            {
                adsSymbolInfos = new List<AdsSymbolInfo>();
                TcAdsSymbolInfoLoader loader = client.CreateSymbolInfoLoader();

                TcAdsSymbolInfoCollection symbols = loader.GetSymbols(true);
                LoadSubSymbols(symbols);
            }
            return adsSymbolInfos;
        }

        /// <summary>
        /// Recursion is depth-first, so each symbol is followed by all its sub-symbols; pointer
        /// symbols are skipped together with everything below them.
        /// </summary>
        private void LoadSubSymbols(TcAdsSymbolInfoCollection symbols)
        {
            foreach (TcAdsSymbolInfo subSymbol in symbols)
            {
                if (!subSymbol.IsPointer)
                {
                    adsSymbolInfos.Add(new AdsSymbolInfo(subSymbol));
                    LoadSubSymbols(subSymbol.SubSymbols);
                }
            }
        }

        /// <summary>
        /// IsConnected becomes true only in the Run state, and Connected is raised only in that
        /// case, never for a drop.
        /// </summary>
        private void OnPlcStateChange(AdsState plcState)
        {
            IsConnected = plcState.Equals(AdsState.Run);
            if (IsConnected)
            {
                if (Connected != null)
                {
                    Connected(this, IsConnected);
                }
            }
        }

        private void OnRouterStateChange(AmsRouterState amsRouterState)
        {
        }

        /// <summary>
        /// Maps ADS type ids onto VariableInfo's own enum; any id not listed, such as the error id,
        /// becomes VOID.
        /// </summary>
        private static VariableInfo.DataType ToVariableInfoDataType(AdsDatatypeId adsDatatypeId)
        {
            switch (adsDatatypeId)
            {
                case AdsDatatypeId.AdsDatatypeBigType:
                    return VariableInfo.DataType.BIGTYPE;
                case AdsDatatypeId.AdsDatatypeInt16:
                    return VariableInfo.DataType.INT16;
                case AdsDatatypeId.AdsDatatypeInt32:
                    return VariableInfo.DataType.INT32;
                case AdsDatatypeId.AdsDatatypeReal32:
                    return VariableInfo.DataType.REAL32;
                case AdsDatatypeId.AdsDatatypeReal64:
                    return VariableInfo.DataType.REAL64;
                case AdsDatatypeId.AdsDatatypeInt8:
                    return VariableInfo.DataType.INT8;

                case AdsDatatypeId.AdsDatatypeUInt8:
                    return VariableInfo.DataType.UINT8;

                case AdsDatatypeId.AdsDatatypeUInt16:
                    return VariableInfo.DataType.UINT16;

                case AdsDatatypeId.AdsDatatypeUInt32:
                    return VariableInfo.DataType.UINT32;

                case AdsDatatypeId.AdsDatatypeInt64:
                    return VariableInfo.DataType.INT64;

                case AdsDatatypeId.AdsDatatypeUInt64:
                    return VariableInfo.DataType.UINT64;

                case AdsDatatypeId.AdsDatatypeString:
                    return VariableInfo.DataType.STRING;

                case AdsDatatypeId.AdsDatatypeWString:
                    return VariableInfo.DataType.WSTRING;

                case AdsDatatypeId.AdsDatatypeReal80:
                    return VariableInfo.DataType.REAL80;

                case AdsDatatypeId.AdsDatatypeBit:
                    return VariableInfo.DataType.BIT;
                case AdsDatatypeId.AdsDatatypeMaxTypes:
                    return VariableInfo.DataType.MAXTYPES;

                default:
                    break;
            }
            return VariableInfo.DataType.VOID;
        }

        /// <summary>
        /// Add throws if the same address is added twice; Subscribe checks CheckAvailableTag first,
        /// so a tag is subscribed only once.
        /// </summary>
        private void AddAvailableTag(ServerTag tag)
        {
            lock (availableLock)
            {
                availableTags.Add(tag.Address, tag);
            }
        }

        /// <summary>
        /// Compares by address under the same lock as AddAvailableTag; the check and the later add
        /// are separate lock scopes.
        /// </summary>
        private bool CheckAvailableTag(ServerTag tag)
        {
            lock (availableLock)
            {
                return availableTags.ContainsKey(tag.Address);
            }
        }
        public override string Identifier
        {
            get
            {
                return identifier;
            }
        }

        #region Watcher

        /// <summary>
        /// Runs until Stop clears runWatcherThread. Each pass makes sure a client exists, checks
        /// the PLC state, block-reads all watchers, publishes changed values and sleeps
        /// ADS_READ_DELAY.
        /// </summary>
        private void WatcherTimerCallback()
        {
            var stopWatch = new Stopwatch();
            while (runWatcherThread)
            {
                try
                {
                    // Retries once a second until CreateClient finds the PLC in Run or the watcher
                    // is stopped.
                    while (client == null && runWatcherThread)
                   {
                        CreateClient();
                        if (client == null)
                            Thread.Sleep(1000);
                    }


                    // Releases Initialize once a client exists or the watcher is stopped. If neither
                    // happens, Initialize stops waiting after 5 seconds.
                    initializeComplete.Set();

                    int cnt = 0;
                    lock (watcherLock)
                    {
                        // A client whose PLC has left Run is disposed so that the next pass
                        // creates a fresh one and rebuilds the handles.
                        if (client != null)
                        {
                            try
                            {
                                var state = client.ReadState();
                                if (!(state.AdsState == TwinCAT.Ads.AdsState.Run))
                                {
                                    DisposeClient();
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed state read drops the client directly; the variable
                                // handle cache is cleared because those handles died with it.
                                client.Dispose();
                                client = null;
                                variableHandles.Clear();
                                IsConnected = false;
                                
                            }
                        }
                        else
                        {
                            IsConnected = false;
                        }
                        cnt = watchers.Count;
                        // Block count is rounded up, e.g. 2500 watchers gives 3 blocks of 1024,
                        // 1024 and 452; with no watchers the loop does not run.
                        int blocks = (int)Math.Ceiling(cnt / (double)ADS_READ_BLOCKSIZE);
                        for (int i = 0; i < blocks; i++)
                        {
                            // Only the last block is short: for block 2 of 2500 watchers the size
                            // is 2500 - 2*1024 = 452.
                            int size = i == blocks - 1 ? cnt - i * ADS_READ_BLOCKSIZE : ADS_READ_BLOCKSIZE;
                            List<ValueWatcher> localWatchers = watchers.GetRange(i * ADS_READ_BLOCKSIZE, size);

                            AdsStream stream = null;
                            try
                            {
                                // If the client was disposed above, BlockRead throws on the null
                                // client and the catch skips the block, so nothing is published on
                                // that pass.
                                stream = BlockRead(localWatchers.ToArray());
                            }
                            catch (Exception error)
                            {

                                stream = null;
                                continue;
                            }

                            if (stream != null)
                            {
                                BinaryReader reader = new BinaryReader(stream);
                                // The reply starts with one 32-bit result code per watcher in
                                // request order, followed by each watcher's Length bytes in the
                                // same order.
                                List<int> errors = new List<int>();
                                for (int v = 0; v < localWatchers.Count; v++)
                                {
                                    int error = reader.ReadInt32();
                                    if (error != 0)
                                    {
                                        errors.Add(v);
                                    }
                                }

                                // Values are parsed even for watchers with a non-zero result code
                                // so the reader stays aligned; only their DataChange is suppressed
                                // below.
                                for (int v = 0; v < localWatchers.Count; v++)
                                {
                                    ValueWatcher w = localWatchers[v];
                                    Type type = w.Type;
                                    object result = null;
                                    // Remembered so a failed parse can jump to the next watcher at
                                    // start + Length.
                                    long start = reader.BaseStream.Position;

                                    try
                                    {
                                        // A watcher whose element count came out as 0 is passed
                                        // over by skipping its Length bytes, and it never raises
                                        // DataChange.
                                        if (w.Arraylength == 0)
                                        {
                                            for (int b = 0; b < w.Length; b++)
                                                reader.ReadByte();
                                            continue;
                                        }
                                        // For more than one element, Arraylength values of w.Type
                                        // are read in a row, e.g. 10 INT32 values use 40 bytes.
                                        if (w.Arraylength != 1)
                                        {

                                            Array array = Array.CreateInstance(w.Type, w.Arraylength);
                                            for (int a = 0; a < w.Arraylength; a++)
                                            {
                                                array.SetValue(GetValueFromStream(reader, type, result), a);
                                            }
                                            result = array;
                                        }
                                        else
                                        {
                                            result = GetValueFromStream(reader, type, result);
                                        }
                                    }
                                    catch (UnsupportedTypeException oException)
                                    {
                                        // Skipping on an exception moves the reader past this
                                        // watcher's Length bytes, so the values after it in the
                                        // same block are read from their own place.
                                        reader.BaseStream.Position = start + w.Length;
                                        continue;
                                    }
                                    catch (Exception oException)
                                    {
                                        reader.BaseStream.Position = start + w.Length;
                                        continue;
                                    }
                                    // An event is raised only when the sub-read succeeded, the
                                    // value differs from the last one stored by HasChanged, and a
                                    // handler is attached.
                                    if (!errors.Contains(v) && w.HasChanged(result) && DataChange != null)
                                        DataChange(this, new DataValue(Identifier, w.Tag, System.DateTime.UtcNow, result));
                                }
                            }
                        }
                    }

                    // Runs inside the try, so both a normal pass and a failed one wait
                    // ADS_READ_DELAY before the next.
                    Thread.Sleep(ADS_READ_DELAY);
                }
                catch (Exception ex)
                {
                    log.Error("Exception occurred in queue timer callback: " + ex.ToString());
                    Thread.Sleep(ADS_READ_DELAY);
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while subscriptions
        /// continue.
        /// </summary>
        public List<ServerTag> GetAvailableTags()
        {
            lock(availableLock)
            {
                return availableTags.Values.ToList();
           
            }
        }

        /// <summary>
        /// Builds one request with a 12-byte record per watcher and reads all of them in a single
        /// call. With three watchers of lengths 4, 2 and 40, the write buffer is 36 bytes and the
        /// read buffer is 12 + 46 = 58 bytes.
        /// </summary>
        private AdsStream BlockRead(ValueWatcher[] watchers)
        {
            if (client.ReadState().AdsState == TwinCAT.Ads.AdsState.Run)
            {
                int readLength = watchers.Length * 4; // 4 bytes for response error

                int writeLength = watchers.Length * 12; // 3 ints for variable group, handle and read length (4 bytes for each)
                AdsStream writeStream = new AdsStream(writeLength);
                BinaryWriter writer = new BinaryWriter(writeStream);

                // BinaryWriter writes each int as 4 little-endian bytes, matching the 12 bytes per
                // record counted above.
                for (int v = 0; v < watchers.Length; v++)
                {
                    writer.Write(watchers[v].IndexGroup);
                    writer.Write(watchers[v].Handle); 
                    writer.Write(watchers[v].Length);

                    readLength += watchers[v].Length;
                }

                // The index offset passed to ReadWrite is the number of sub-requests, and the
                // reply fills readStream in the layout the watcher loop parses.
                AdsStream readStream = new AdsStream(readLength);
                //ReadMultiple =>On the target this ADS function is converted into a READWRITE. In this exactly one entry, which contains the actual read request, is always given in the "streamWrite" write buffer
                client.ReadWrite(0xF080, watchers.Length, readStream, writeStream);

                return readStream;
            }
            else
            {
                DisposeClient();
                return null;
            }
        }

        /// <summary>
        /// Detaches the event handlers before disposing and clears both handle caches, so the next
        /// CreateClient starts from an empty state; watchers keep their old Handle until
        /// CreateClient assigns a new one.
        /// </summary>
        private void DisposeClient()
        {
            if (client != null)
            {
                client.AmsRouterNotification -= AmsRouterNotificationCallback;
                client.AdsNotificationEx -= OnNotification;

                // Runs on the watcher thread while watcherLock is held, so the list cannot change
                // during the loop.
                foreach (var watcher in watchers)
                    client.DeleteVariableHandle(watcher.Handle);

                client.Dispose();
                client = null;
                notificationHandles.Clear();
                variableHandles.Clear();

                IsConnected = false;
            }
        }

        /// <summary>
        /// An empty AmsNetId connects to the given port on the local router. A client is kept only
        /// if the PLC reports Run; otherwise it is disposed and left null so the watcher loop
        /// retries.
        /// </summary>
        private void CreateClient()
        {
            adsStream = new AdsStream(sizeof(ushort));
            client = new TcAdsClient();
            

            if(!string.IsNullOrEmpty(AmsNetId))
                client.Connect(AmsNetId, Port);
            else
                client.Connect(Port);
            if (client.ReadState().AdsState == TwinCAT.Ads.AdsState.Run)
            {
                client.AdsNotificationEx += OnNotification;
                lock (watcherLock)
                {
                    // Existing watchers get fresh handles from the new connection, because handles
                    // from a disposed client are no longer valid.
                    for (int v = 0; v < watchers.Count; v++)
                        watchers[v].Handle = client.CreateVariableHandle(watchers[v].Tag);
                }

                IsConnected = true;
            }
            else
            {
                client.Dispose();
                client = null;
                IsConnected = false;
            }
        }

        /// <summary>
        /// Reads one value of the given type and advances the reader by that type's size, e.g. 2
        /// bytes for short and 8 for double; the newValue argument is overwritten, not used.
        /// </summary>
        private static object GetValueFromStream(BinaryReader reader, Type type, object newValue)
        {
            if (type.Equals(typeof(bool)))
                newValue = reader.ReadBoolean();
            else if (type.Equals(typeof(byte)))
                newValue = reader.ReadByte();
            else if (type.Equals(typeof(sbyte)))
                newValue = reader.ReadSByte();
            else if (type.Equals(typeof(short)))
                newValue = reader.ReadInt16();
            else if (type.Equals(typeof(int)))
                newValue = reader.ReadInt32();
            else if (type.Equals(typeof(float)))
                newValue = reader.ReadSingle();
            else if (type.Equals(typeof(double)))
                newValue = reader.ReadDouble();
            else if (type.Equals(typeof(ushort)))
                newValue = reader.ReadUInt16();
            else if (type.Equals(typeof(uint)))
                newValue = reader.ReadUInt32();
            else
                throw new UnsupportedTypeException("Unsupported variable type " + type);
            return newValue;
        }


        #region Callbacks

        private void AmsRouterNotificationCallback(object sender, AmsRouterNotificationEventArgs e)
        {
            OnRouterStateChange(e.State);
        }

        /// <summary>
        /// Notifications for handles not in notificationHandles are ignored. The timestamp is the
        /// PLC's file time converted to local time, while polled values are stamped with UtcNow.
        /// </summary>
        private void OnNotification(object sender, AdsNotificationExEventArgs e)
        {
            string tag = null;

            if (notificationHandles.TryGetValue(e.NotificationHandle, out tag) && DataChange != null)
            {
                DataChange(this, new DataValue(Identifier, tag, DateTime.FromFileTime(e.TimeStamp), e.Value));
            }
        }

        /// <summary>
        /// Polls, without async notifications, every loaded variable with a readable type whose
        /// comment contains the output filter; tags that are already subscribed are left alone by
        /// Subscribe.
        /// </summary>
        public void SubscribeToAllAvailable()
        {
            var tags = LoadVariableInfos();
            foreach (VariableInfo item in tags)
            {
                if (IsSupportedByReadAny(item.SystemType) && item.Comment.ToUpper().Contains(outputFilter.ToUpper()))
                {
                    Subscribe(item.Name, 1000, false, null);
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns false when the tag is already subscribed and true after adding it. The polled
        /// path throws ApplicationException for a tag not in the loaded variable infos.
        /// </summary>
        public bool Subscribe(string tag, int cycleTime, bool useAsync, Type type)
        {
            if (CheckAvailableTag(new AdsTag(Identifier, tag)))
                return false;

            // A null type takes the type from the loaded symbol table.
            if (type == null)
                type = GetTypeForTag(tag);

            // The polled path uses the handle cache and the symbol's size and element count;
            // cycleTime applies only to the notification path.
            if (!useAsync)
            {
                int varHandle = GetHandle(tag);
                int size = GetSizeForTag(tag);
                int arrayLength = GetArrayLengthForTag(tag);
                ValueWatcher vw = new ValueWatcher(tag, varHandle, type, size, arrayLength);
                lock (watcherLock)
                {
                    watchers.Add(vw);
                }
                AddAvailableTag(new AdsTag(Identifier, tag));
                return true;
            }
            else
            {
                // Registers an on-change notification with the given cycle time and a max delay of
                // 0, and maps the returned handle to the tag for OnNotification.
                int notification = client.AddDeviceNotificationEx(tag, TwinCAT.Ads.AdsTransMode.OnChange, cycleTime, 0, null, type);
                notificationHandles.Add(notification, tag);

                AddAvailableTag(new AdsTag(Identifier, tag));

                return true;
            }
        }

        public override string ToString()
        {
            return Identifier;
        }

        #region Nested classes

        /// <summary>
        /// Holds one polled variable: the handle and byte length used in the block-read request,
        /// the element type and count used to parse the reply, and the last value for change
        /// detection.
        /// </summary>
        public class ValueWatcher
        {
            public int IndexGroup = 0XF005;
            private int handle;
            private Type type;
            private int arraylength;
            private object previousValue = null;

            public ValueWatcher(string tag, int handle, Type type, int length, int arrayLength)
            {
                this.Tag = tag;
                this.handle = handle;
                this.type = type;
                this.Length = length;
                this.arraylength = arrayLength;
            }

            /// <summary>
            /// Stores the value and returns true when it differs from the previous one; the first
            /// non-null value counts as a change, and two nulls in a row do not.
            /// </summary>
            public bool HasChanged(object value)
            {
                if (value == null)
                {
                    if (previousValue == null)
                    {
                        return false;
                    }
                }
                else if (value.Equals(previousValue))
                {
                    return false;
                }

                previousValue = value;
                return true;
            }

            /// <summary>
            /// Settable because CreateClient replaces it with a handle from each new connection.
            /// </summary>
            public int Handle
            {
                get { return handle; }
                set { handle = value; }
            }

            public Type Type
            {
                get { return type; }
            }

            public int Arraylength
            {
                get { return arraylength; }
            }

            public String Tag { get; set; }

            public int Length { get; set; }
        }

        #endregion
    }
}
