// Stand-in for Beckhoff's TcAdsClient (no registry here serves it): the calls that the driver makes,
// each doing its work on the stand-in PLC (StandInPlc.cs) that answers at the connected address.
// Where no PLC answers, every call that reaches the target throws once the ADS timeout has
// elapsed, as ADS does.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;

namespace TwinCAT.Ads
{
    public class TcAdsClient : IDisposable
    {
        /// <summary>
        /// How long a call waits for an answer; kept short here.
        /// </summary>
        private const int Timeout = 1000;

        private StandInPlc plc;
        private string address = "no address";
        private bool disposed;
        private int lastHandle;
        private readonly ConcurrentDictionary<int, TcAdsSymbolInfo> handles = new ConcurrentDictionary<int, TcAdsSymbolInfo>();
        private readonly ConcurrentDictionary<int, Timer> notifications = new ConcurrentDictionary<int, Timer>();

        public event EventHandler<AdsNotificationExEventArgs> AdsNotificationEx;
        /// <summary>
        /// Raised by a router on its state changes; the stand-in has no router.
        /// </summary>
        public event EventHandler<AmsRouterNotificationEventArgs> AmsRouterNotification;

        public void Connect(string amsNetId, int port)
        {
            address = amsNetId + ":" + port;
            plc = StandInPlc.Find(amsNetId, port);
        }

        /// <summary>
        /// Connects to the PLC of this machine.
        /// </summary>
        public void Connect(int port)
        {
            Connect(null, port);
        }

        private StandInPlc Target()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(TcAdsClient));
            }
            if (plc == null)
            {
                Thread.Sleep(Timeout);
                throw new InvalidOperationException("ADS error 1861 (0x745): timeout elapsed, no PLC answers at " + address);
            }
            return plc;
        }

        private TcAdsSymbolInfo Symbol(int handle)
        {
            Target();
            TcAdsSymbolInfo symbol;
            if (!handles.TryGetValue(handle, out symbol))
            {
                throw new InvalidOperationException("ADS error 1808 (0x710): invalid handle " + handle);
            }
            return symbol;
        }

        public StateInfo ReadState()
        {
            Target();
            return new StateInfo { AdsState = AdsState.Run };
        }

        public int CreateVariableHandle(string variableName)
        {
            TcAdsSymbolInfo symbol = Target().Symbol(variableName);
            int handle = Interlocked.Increment(ref lastHandle);
            handles[handle] = symbol;
            return handle;
        }

        public void DeleteVariableHandle(int variableHandle)
        {
            handles.TryRemove(variableHandle, out _);
        }

        public object ReadAny(int variableHandle, Type type)
        {
            TcAdsSymbolInfo symbol = Symbol(variableHandle);
            return StandInPlc.Decode(plc.Read(symbol.IndexOffset, symbol.Size), type);
        }

        public void WriteAny(int variableHandle, object value)
        {
            TcAdsSymbolInfo symbol = Symbol(variableHandle);
            byte[] bytes = StandInPlc.Encode(value);
            if (bytes.Length > symbol.Size)
            {
                throw new InvalidOperationException("ADS error 1797 (0x705): " + value.GetType().Name + " does not fit " + symbol.Name);
            }
            plc.Write(symbol.IndexOffset, bytes, symbol.Name, value);
        }

        /// <summary>
        /// Writes a string of args[0] characters and its terminating zero at that address.
        /// </summary>
        public void WriteAny(long indexGroup, long indexOffset, string value, int[] args)
        {
            string text = value.PadRight(args[0], '\0').Substring(0, args[0]);
            Target().Write(indexGroup, indexOffset, StandInPlc.Encode(text), value);
        }

        /// <summary>
        /// Only the ADS sum read (0xF080) with indexOffset entries. Each entry in wrDataStream is
        /// index group, handle and length as Int32. rdDataStream receives an error code per entry,
        /// then the values packed in order, and is left at its start.
        /// </summary>
        public void ReadWrite(long indexGroup, long indexOffset, AdsStream rdDataStream, AdsStream wrDataStream)
        {
            Target();
            if (indexGroup != 0xF080)
            {
                throw new InvalidOperationException("ADS error 1794 (0x702): invalid index group " + indexGroup);
            }
            var request = new BinaryReader(new MemoryStream(wrDataStream.ToArray()));
            var values = new MemoryStream();
            rdDataStream.Position = 0;
            var reply = new BinaryWriter(rdDataStream);
            for (long i = 0; i < indexOffset; i++)
            {
                int group = request.ReadInt32();
                int handle = request.ReadInt32();
                int length = request.ReadInt32();
                TcAdsSymbolInfo symbol = null;
                if (group == 0xF005)
                {
                    handles.TryGetValue(handle, out symbol);
                }
                reply.Write(symbol == null ? 0x710 : 0);
                values.Write(symbol == null ? new byte[length] : plc.Read(symbol.IndexOffset, length));
            }
            reply.Write(values.ToArray());
            rdDataStream.Position = 0;
        }

        public TcAdsSymbolInfoLoader CreateSymbolInfoLoader()
        {
            return new TcAdsSymbolInfoLoader(Target());
        }

        /// <summary>
        /// Samples the variable every cycleTime ms on a timer thread and raises AdsNotificationEx
        /// with the first value and with every value that differs from the one sent before.
        /// </summary>
        public int AddDeviceNotificationEx(string variableName, AdsTransMode transMode, int cycleTime, int maxDelay, object userData, Type type)
        {
            TcAdsSymbolInfo symbol = Target().Symbol(variableName);
            int handle = Interlocked.Increment(ref lastHandle);
            byte[] sent = null;
            var gate = new object();
            notifications[handle] = new Timer(state =>
            {
                lock (gate)
                {
                    byte[] current = plc.Read(symbol.IndexOffset, symbol.Size);
                    if (sent != null && sent.SequenceEqual(current))
                    {
                        return;
                    }
                    sent = current;
                    if (AdsNotificationEx != null)
                    {
                        AdsNotificationEx(this, new AdsNotificationExEventArgs(DateTime.Now.ToFileTime(), handle, StandInPlc.Decode(current, type)));
                    }
                }
            }, null, Math.Max(cycleTime, 1), Math.Max(cycleTime, 1));
            return handle;
        }

        public void DeleteDeviceNotification(int notificationHandle)
        {
            Timer timer;
            if (notifications.TryRemove(notificationHandle, out timer))
            {
                timer.Dispose();
            }
        }

        public void Dispose()
        {
            foreach (int handle in notifications.Keys)
            {
                DeleteDeviceNotification(handle);
            }
            handles.Clear();
            disposed = true;
        }
    }
}
