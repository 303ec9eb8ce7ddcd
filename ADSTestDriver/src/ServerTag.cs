/*
 * Identifies a tag by its PLC id and address, with value equality and a matching hash. This lets
 * tags serve as dictionary keys or be compared in sets. Both parts are compared case-sensitively,
 * and either may be null.
 */
using System;


namespace ADSTestDriver
{
    public class ServerTag : IEquatable<ServerTag>
    {

        private string plcId;
        public string PlcId
        {
            get { return plcId; }
        }
        private string address;
        public string Address
        {
            get { return address; }
        }

        public ServerTag(string plcId, string address)
        {
            this.plcId = plcId;
            this.address = address;
        }


        public override string ToString()
        {
            return "PlcId=" + plcId + ", Address=" + address;
        }


        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is ServerTag)) return false;
            return Equals((ServerTag)obj);
        }

        /// <summary>
        /// Two tags are equal when both strings match by ordinal, case-sensitive comparison; two
        /// nulls count as a match. For example, ("P1","A") and ("P1","a") differ.
        /// </summary>
        public bool Equals(ServerTag otherTag)
        {
            if (otherTag == null) return false;
            if (otherTag.address == null && address != null) return false;
            if (otherTag.plcId == null && plcId != null) return false;

            bool bRet = string.Equals(otherTag.address, address) && string.Equals(otherTag.plcId, plcId);

            return bRet;
        }

        /// <summary>
        /// Adds the PLC id hash to 17 times the address hash, and a null part adds 0. The
        /// arithmetic wraps on overflow in the default unchecked context. Equal tags hold equal
        /// strings, so they always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int hashcode = 0;
            if (plcId != null) hashcode += plcId.GetHashCode();
            if (address != null) hashcode += 17 * address.GetHashCode();
            return hashcode;
        }
    }
}
