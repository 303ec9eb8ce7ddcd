// Stand-in PLC behind the TwinCAT.Ads stand-in: a PLC is a device, so this one is described by the
// JSON file that the environment variable ADS_PLC_FILE names (AMS Net ID, port and symbols) and
// holds its values in one memory image at index group 0x4040, little-endian. Every client in the
// process that connects to the same AMS Net ID and port sees the same PLC, and every value written
// to it is printed on standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TwinCAT.Ads
{
    internal class StandInPlc
    {
        internal const long IndexGroup = 0x4040;

        private static readonly Dictionary<string, StandInPlc> loaded = new Dictionary<string, StandInPlc>();

        /// <summary>
        /// Only these elementary types, strings, pointers and one-dimensional arrays of them are
        /// known here; other TwinCAT types such as TIME, LWORD or WSTRING make Layout throw
        /// InvalidDataException, where a real PLC would serve them.
        /// </summary>
        private static readonly Dictionary<string, (Type type, AdsDatatypeId id, int size)> elementaryTypes =
            new Dictionary<string, (Type, AdsDatatypeId, int)>(StringComparer.OrdinalIgnoreCase)
            {
                ["BOOL"] = (typeof(bool), AdsDatatypeId.AdsDatatypeBit, 1),
                ["BYTE"] = (typeof(byte), AdsDatatypeId.AdsDatatypeUInt8, 1),
                ["USINT"] = (typeof(byte), AdsDatatypeId.AdsDatatypeUInt8, 1),
                ["SINT"] = (typeof(sbyte), AdsDatatypeId.AdsDatatypeInt8, 1),
                ["INT"] = (typeof(short), AdsDatatypeId.AdsDatatypeInt16, 2),
                ["UINT"] = (typeof(ushort), AdsDatatypeId.AdsDatatypeUInt16, 2),
                ["WORD"] = (typeof(ushort), AdsDatatypeId.AdsDatatypeUInt16, 2),
                ["DINT"] = (typeof(int), AdsDatatypeId.AdsDatatypeInt32, 4),
                ["UDINT"] = (typeof(uint), AdsDatatypeId.AdsDatatypeUInt32, 4),
                ["DWORD"] = (typeof(uint), AdsDatatypeId.AdsDatatypeUInt32, 4),
                ["LINT"] = (typeof(long), AdsDatatypeId.AdsDatatypeInt64, 8),
                ["ULINT"] = (typeof(ulong), AdsDatatypeId.AdsDatatypeUInt64, 8),
                ["REAL"] = (typeof(float), AdsDatatypeId.AdsDatatypeReal32, 4),
                ["LREAL"] = (typeof(double), AdsDatatypeId.AdsDatatypeReal64, 8),
            };

        private readonly string amsNetId;
        private readonly int port;
        private readonly byte[] image;
        /// <summary>
        /// Every symbol, sub-symbols included, in the order of the file.
        /// </summary>
        private readonly List<TcAdsSymbolInfo> all = new List<TcAdsSymbolInfo>();

        internal TcAdsSymbolInfoCollection Symbols { get; } = new TcAdsSymbolInfoCollection();

        private class SymbolEntry
        {
            public string name { get; set; }
            public string type { get; set; }
            public string comment { get; set; }
            public JToken value { get; set; }
            public List<SymbolEntry> subSymbols { get; set; }
        }

        private class PlcFile
        {
            public string amsNetId { get; set; }
            public int port { get; set; }
            public List<SymbolEntry> symbols { get; set; }
        }

        private StandInPlc(string file)
        {
            PlcFile description = JsonConvert.DeserializeObject<PlcFile>(File.ReadAllText(file));
            amsNetId = description.amsNetId;
            port = description.port;
            var startValues = new List<(TcAdsSymbolInfo, object)>();
            int offset = 0;
            foreach (SymbolEntry entry in description.symbols)
            {
                Symbols.Add(Layout(entry, null, ref offset, startValues));
            }
            image = new byte[offset];
            foreach (var (symbol, value) in startValues)
            {
                byte[] bytes = Encode(value);
                Array.Copy(bytes, 0, image, symbol.IndexOffset, bytes.Length);
            }
        }

        /// <summary>
        /// The PLC that answers at this AMS Net ID and port, or null. A null AMS Net ID is this
        /// machine, whose PLC the file describes.
        /// </summary>
        internal static StandInPlc Find(string amsNetId, int port)
        {
            string file = Environment.GetEnvironmentVariable("ADS_PLC_FILE");
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            StandInPlc plc;
            lock (loaded)
            {
                file = Path.GetFullPath(file);
                if (!loaded.TryGetValue(file, out plc))
                {
                    plc = new StandInPlc(file);
                    loaded.Add(file, plc);
                }
            }
            return port == plc.port && (amsNetId == null || amsNetId == plc.amsNetId) ? plc : null;
        }

        /// <summary>
        /// Gives the symbol its place in the image after the ones before it. A struct instance
        /// holds its sub-symbols one after another; a pointer takes 8 bytes.
        /// </summary>
        private TcAdsSymbolInfo Layout(SymbolEntry entry, string parentName, ref int offset, List<(TcAdsSymbolInfo, object)> startValues)
        {
            var symbol = new TcAdsSymbolInfo();
            symbol.Name = parentName == null ? entry.name : parentName + "." + entry.name;
            symbol.ShortName = entry.name.Split('.').Last();
            symbol.Comment = entry.comment;
            symbol.Type = entry.type;
            symbol.IndexGroup = IndexGroup;
            symbol.IndexOffset = offset;
            all.Add(symbol);
            if (entry.subSymbols != null)
            {
                symbol.Datatype = AdsDatatypeId.AdsDatatypeBigType;
                foreach (SymbolEntry sub in entry.subSymbols)
                {
                    symbol.SubSymbols.Add(Layout(sub, symbol.Name, ref offset, startValues));
                }
                // Sub-symbols follow each other with no padding, so a struct's size is the sum of
                // theirs; TwinCAT aligns struct members by default, so offsets and sizes here can
                // differ from a real PLC's.
                symbol.Size = offset - (int)symbol.IndexOffset;
                return symbol;
            }
            Match array = Regex.Match(entry.type, @"^ARRAY\s*\[\s*(-?\d+)\s*\.\.\s*(-?\d+)\s*\]\s*OF\s+(.+)$", RegexOptions.IgnoreCase);
            Match text = Regex.Match(entry.type, @"^STRING(\((\d+)\))?$", RegexOptions.IgnoreCase);
            string elementType = array.Success ? array.Groups[3].Value.Trim() : entry.type;
            int count = array.Success ? int.Parse(array.Groups[2].Value) - int.Parse(array.Groups[1].Value) + 1 : 1;
            Type systemType;
            if (entry.type.StartsWith("POINTER TO ", StringComparison.OrdinalIgnoreCase))
            {
                symbol.IsPointer = true;
                symbol.Datatype = AdsDatatypeId.AdsDatatypeUInt64;
                symbol.Size = 8;
                systemType = typeof(ulong);
            }
            else if (text.Success)
            {
                symbol.Datatype = AdsDatatypeId.AdsDatatypeString;
                symbol.Size = (text.Groups[2].Success ? int.Parse(text.Groups[2].Value) : 80) + 1;
                systemType = typeof(string);
            }
            else if (elementaryTypes.TryGetValue(elementType, out var elementary))
            {
                symbol.Datatype = elementary.id;
                symbol.Size = elementary.size * count;
                systemType = elementary.type;
            }
            else
            {
                throw new InvalidDataException("ADS stand-in PLC: unknown type " + entry.type + " of " + symbol.Name);
            }
            if (entry.value != null)
            {
                startValues.Add((symbol, entry.value.ToObject(systemType)));
            }
            offset += symbol.Size;
            return symbol;
        }

        /// <summary>
        /// Names compare ignoring case, as in TwinCAT.
        /// </summary>
        internal TcAdsSymbolInfo Symbol(string name)
        {
            TcAdsSymbolInfo symbol = all.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (symbol == null)
            {
                throw new InvalidOperationException("ADS error 1808 (0x710): symbol not found: " + name);
            }
            return symbol;
        }

        internal byte[] Read(long offset, int length)
        {
            var bytes = new byte[length];
            lock (image)
            {
                Array.Copy(image, offset, bytes, 0, length);
            }
            return bytes;
        }

        internal void Write(long indexGroup, long offset, byte[] bytes, object shownValue)
        {
            if (indexGroup != IndexGroup)
            {
                throw new InvalidOperationException("ADS error 1794 (0x702): invalid index group " + indexGroup);
            }
            TcAdsSymbolInfo symbol = all.LastOrDefault(s => s.IndexOffset == offset);
            Write(offset, bytes, symbol == null ? "0x4040:" + offset : symbol.Name, shownValue);
        }

        internal void Write(long offset, byte[] bytes, string name, object shownValue)
        {
            lock (image)
            {
                Array.Copy(bytes, 0, image, offset, bytes.Length);
            }
            Console.WriteLine("PLC " + name + " = " + Convert.ToString(shownValue, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The bytes of a value, by the value's own type.
        /// </summary>
        internal static byte[] Encode(object value)
        {
            switch (value)
            {
                case byte b:
                    return new[] { b };
                case sbyte s:
                    return new[] { (byte)s };
                case string text:
                    return Encoding.Latin1.GetBytes(text + "\0");
                default:
                    // bool and the wider numbers: BitConverter's overload for the value's type.
                    return BitConverter.GetBytes((dynamic)value);
            }
        }

        internal static object Decode(byte[] bytes, Type type)
        {
            var reader = new BinaryReader(new MemoryStream(bytes));
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return reader.ReadBoolean();
                case TypeCode.Byte: return reader.ReadByte();
                case TypeCode.SByte: return reader.ReadSByte();
                case TypeCode.Int16: return reader.ReadInt16();
                case TypeCode.UInt16: return reader.ReadUInt16();
                case TypeCode.Int32: return reader.ReadInt32();
                case TypeCode.UInt32: return reader.ReadUInt32();
                case TypeCode.Int64: return reader.ReadInt64();
                case TypeCode.UInt64: return reader.ReadUInt64();
                case TypeCode.Single: return reader.ReadSingle();
                case TypeCode.Double: return reader.ReadDouble();
                case TypeCode.String: return Encoding.Latin1.GetString(bytes).Split('\0')[0];
                default: throw new NotSupportedException("ADS stand-in: type " + type + " is not supported");
            }
        }
    }
}
