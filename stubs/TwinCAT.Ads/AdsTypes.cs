// Stand-in for Beckhoff's TwinCAT.Ads client library (no registry here serves it): the types that
// the driver uses beside TcAdsClient, with the members that it calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace TwinCAT.Ads
{
    public enum AdsDatatypeId
    {
        AdsDatatypeIntError = 0,
        AdsDatatypeInt16 = 2,
        AdsDatatypeInt32 = 3,
        AdsDatatypeReal32 = 4,
        AdsDatatypeReal64 = 5,
        AdsDatatypeInt8 = 16,
        AdsDatatypeUInt8 = 17,
        AdsDatatypeUInt16 = 18,
        AdsDatatypeUInt32 = 19,
        AdsDatatypeInt64 = 20,
        AdsDatatypeUInt64 = 21,
        AdsDatatypeString = 30,
        AdsDatatypeWString = 31,
        AdsDatatypeReal80 = 32,
        AdsDatatypeBit = 33,
        AdsDatatypeBigType = 65,
        AdsDatatypeMaxTypes = 67
    }

    public enum AdsState
    {
        Run = 5
    }

    public enum AmsRouterState
    {
        Stop,
        Start
    }

    public enum AdsTransMode
    {
        OnChange = 4
    }

    public class StateInfo
    {
        public AdsState AdsState { get; set; }
    }

    /// <summary>
    /// A stream of a fixed length, the buffer of an ADS read or write.
    /// </summary>
    public class AdsStream : MemoryStream
    {
        public AdsStream(int length) : base(new byte[length])
        {
        }
    }

    /// <summary>
    /// One symbol of the PLC. Name is the full path, such as MAIN.stDrive.bRun.
    /// </summary>
    public class TcAdsSymbolInfo
    {
        public string Comment { get; internal set; }
        public AdsDatatypeId Datatype { get; internal set; }
        public long IndexGroup { get; internal set; }
        public long IndexOffset { get; internal set; }
        public string Name { get; internal set; }
        public string ShortName { get; internal set; }
        public int Size { get; internal set; }
        public string Type { get; internal set; }
        public bool IsPointer { get; internal set; }
        public TcAdsSymbolInfoCollection SubSymbols { get; } = new TcAdsSymbolInfoCollection();
        public int SubSymbolCount
        {
            get { return SubSymbols.Count; }
        }
    }

    public class TcAdsSymbolInfoCollection : List<TcAdsSymbolInfo>
    {
    }

    public class TcAdsSymbolInfoLoader
    {
        private readonly StandInPlc plc;

        internal TcAdsSymbolInfoLoader(StandInPlc plc)
        {
            this.plc = plc;
        }

        /// <summary>
        /// The PLC's top-level symbols; structs hold theirs in SubSymbols.
        /// </summary>
        public TcAdsSymbolInfoCollection GetSymbols(bool forceReload)
        {
            return plc.Symbols;
        }
    }

    public class AdsNotificationExEventArgs : EventArgs
    {
        public AdsNotificationExEventArgs(long timeStamp, int notificationHandle, object value)
        {
            TimeStamp = timeStamp;
            NotificationHandle = notificationHandle;
            Value = value;
        }

        /// <summary>
        /// When the value was sampled, as a file time.
        /// </summary>
        public long TimeStamp { get; }
        public int NotificationHandle { get; }
        public object Value { get; }
    }

    public class AmsRouterNotificationEventArgs : EventArgs
    {
        public AmsRouterState State { get; set; }
    }
}
