/*
 * Describes one PLC variable for the data contract serializer: location, size, names, comment and
 * data type. The constructor derives two values itself, the short name from the last dotted part
 * of the full name and the .NET type from the DataType enum. SystemType has no DataMember
 * attribute, so it is not carried through serialization.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using TwinCAT.Ads;

namespace ADSTestDriver
{
    [DataContract]
    public class VariableInfo
    {
        /// <summary>
        /// Stored only as given; no code here reads it to size anything.
        /// </summary>
        private int arraysize;
        private string comment;
        private DataType datatype;
        private long indexGroup;
        private long indexOffset;
        private String name;
        private string shortName;
        private int size;
        private int subSymbolCount;
        private String type;
        /// <summary>
        /// Set once by the constructor from datatype. Changing Datatype later does not update it.
        /// </summary>
        private System.Type systemtype;

        /// <summary>
        /// Explicit numbers fix each name's integer value, from VOID = 0 to BIGTYPE = 18.
        /// </summary>
        public enum DataType
        {
            VOID = 0,
            INT16 = 1,
            INT32 = 2,
            REAL32 = 3,
            REAL64 = 4,
            INT8 = 5,
            UINT8 = 6,
            UINT16 = 7,
            UINT32 = 8,
            INT64 = 9,
            UINT64 = 10,
            STRING = 11,
            FLOAT = 12,
            DOUBLE = 13,
            WSTRING = 14,
            REAL80 = 15,
            BIT = 16,
            MAXTYPES = 17,
            BIGTYPE = 18,
        }

        public VariableInfo(int arraysize, string comment, DataType datatype, long indexGroup,
            long indexOffset,
            String name, string shortName, int size, int subSymbolCount, string type)
        {
            this.arraysize = arraysize;
            this.comment = comment;
            this.datatype = datatype;
            this.indexGroup = indexGroup;
            this.indexOffset = indexOffset;
            this.name = name;
            // Derived from name, so "MAIN.fb.x" gives "x" whatever short name is passed in.
            this.shortName = getShortName(name);
            this.size = size;
            this.subSymbolCount = subSymbolCount;
            // Throws for VOID, FLOAT and DOUBLE, so the whole constructor fails for those data
            // types.
            this.systemtype = GetSystemType(datatype);
            this.type = type;
        }

        /// <summary>
        /// A name with no dot comes back whole, and an empty name gives "". Split on a non-null
        /// string always yields at least one element.
        /// </summary>
        private string getShortName(string name)
        {
            if (name == null) return null;
            string[] shortName = name.Split('.');
            if (shortName.Length == 0) return "";
            return shortName[shortName.Length - 1];

        }

        [DataMember]
        public int ArraySize
        {
            get { return arraysize; }
            set { arraysize = value; }
        }
        [DataMember]
        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }
        [DataMember]
        public DataType Datatype
        {
            get { return datatype; }
            set { datatype = value; }
        }
        /// <summary>
        /// The data contract serializer does not run constructors, so after deserialization this is
        /// null unless it is set again.
        /// </summary>
        public System.Type SystemType
        {
            get { return systemtype; }
            set { systemtype = value; }
        }
        [DataMember]
        public long IndexGroup
        {
            get { return indexGroup; }
            set { indexGroup = value; }
        }
        [DataMember]
        public long IndexOffset
        {
            get { return indexOffset; }
            set { indexOffset = value; }
        }
        [DataMember]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        [DataMember]
        public string ShortName
        {
            get { return shortName; }
            set { shortName = value; }
        }
        [DataMember]
        public int Size
        {
            get { return size; }
            set { size = value; }
        }
        [DataMember]
        public int SubSymbolCount
        {
            get { return subSymbolCount; }
            set { subSymbolCount = value; }
        }
        [DataMember]
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Maps each enum value to a .NET type. BIGTYPE maps to Byte, and WSTRING, REAL80 and
        /// MAXTYPES map to Object. VOID, FLOAT and DOUBLE have no case, so they fall through to the
        /// exception.
        /// </summary>
        private static Type GetSystemType(DataType adsDatatypeId)
        {
            switch (adsDatatypeId)
            {
                case DataType.BIGTYPE:
                    return typeof(Byte);
                case DataType.INT16:
                    return typeof(Int16);
                case DataType.INT32:
                    return typeof(Int32);
                case DataType.REAL32:
                    return typeof(Single);
                case DataType.REAL64:
                    return typeof(Double);
                case DataType.INT8:
                    return typeof(SByte);
                case DataType.UINT8:
                    return typeof(Byte);
                case DataType.UINT16:
                    return typeof(UInt16);
                case DataType.UINT32:
                    return typeof(UInt32);
                case DataType.INT64:
                    return typeof(Int64);
                case DataType.UINT64:
                    return typeof(UInt64);
                case DataType.STRING:
                    return typeof(String);
                case DataType.WSTRING:
                    return typeof(Object);
                case DataType.REAL80:
                    return typeof(Object);
                case DataType.BIT:
                    return typeof(Boolean);
                case DataType.MAXTYPES:
                    return typeof(Object);
            }
            throw new ApplicationException("Unsupported type");
        }
    }
}
