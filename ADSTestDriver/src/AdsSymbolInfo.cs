/*
 * Holds a read-only snapshot of one symbol's details: comment, data type, index group and offset,
 * full and short names, size, sub-symbol count and type name. Values are set only by the
 * constructors, either copied from a TcAdsSymbolInfo or passed in directly. They are then read
 * back through get-only properties.
 */
using System;
using TwinCAT.Ads;

namespace ADSTestDriver
{
    public class AdsSymbolInfo
    {
        private string comment;

        public string Comment
        {
            get { return comment; }
        }
        private AdsDatatypeId datatype;

        public AdsDatatypeId Datatype
        {
            get { return datatype; }
        }
        private long indexGroup;

        public long IndexGroup
        {
            get { return indexGroup; }
        }
        private long indexOffset;

        public long IndexOffset
        {
            get { return indexOffset; }
        }
        private String name;

        public string Name
        {
            get { return name; }
        }
        private string shortName;

        public string ShortName
        {
            get { return shortName; }
        }
        private int size;

        public int Size
        {
            get { return size; }
        }
        private int subSymbolCount;

        public int SubSymbolCount
        {
            get { return subSymbolCount; }
        }

        private String type;

        public string Type
        {
            get { return type; }
        }

        /// <summary>
        /// Reads each of the nine values from the library object once, here; later property reads
        /// return the stored copies and do not query that object again.
        /// </summary>
        public AdsSymbolInfo(TcAdsSymbolInfo info)
        {
            this.comment = info.Comment;
            this.datatype = info.Datatype;
            this.indexGroup = info.IndexGroup;
            this.indexOffset = info.IndexOffset;
            this.name = info.Name;
            this.shortName = info.ShortName;
            this.size = info.Size;
            this.subSymbolCount = info.SubSymbolCount;
            this.type = info.Type;
        }

        /// <summary>
        /// Stores every value exactly as given, with no checks, so null names or negative sizes are
        /// kept as passed.
        /// </summary>
        public AdsSymbolInfo(string comment, AdsDatatypeId datatype, long indexGroup,
            long indexOffset,
            String name, string shortName, int size, int subSymbolCount, string type)
        {
            this.comment = comment;
            this.datatype = datatype;
            this.indexGroup = indexGroup;
            this.indexOffset = indexOffset;
            this.name = name;
            this.shortName = shortName;
            this.size = size;
            this.subSymbolCount = subSymbolCount;
            this.type = type;
        }

        /// <summary>
        /// Fills only the comment, data type and both names. IndexGroup, IndexOffset, Size and
        /// SubSymbolCount stay 0 and Type stays null, so those values say nothing about the symbol.
        /// </summary>
        public AdsSymbolInfo(string comment, AdsDatatypeId datatype, String name, string shortName)
        {
            this.comment = comment;
            this.datatype = datatype;
            this.name = name;
            this.shortName = shortName;
        }

    }
}
