/*
 * Carries one tag reading: the client it came from, the tag, a timestamp and a value. Tag,
 * Timestamp and Value are data members for the data contract serializer, and KnownType lets Value
 * hold a Status. ClientId has no DataMember attribute, so it is left out of the serialized form.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace ADSTestDriver
{
    [DataContract]
    [KnownType(typeof(Status))]
    public class DataValue
    {
        private string tag;
        private DateTime timestamp;
        private object value;
        /// <summary>
        /// Built on the first call to GetKnownTypes and then reused by every later call.
        /// </summary>
        private static List<Type> knownTypes;
        private string clientId;

        /// <summary>
        /// Creates the list only while the field is null, so repeated calls return the same list
        /// instance, which holds Status.
        /// </summary>
        public static List<Type> GetKnownTypes()
        {
            if (knownTypes == null)
            {
                knownTypes = new List<Type>();
                knownTypes.Add(typeof(Status));
            }
            return knownTypes;
        }

        public DataValue(string clientId, string tag, DateTime timestamp, object value)
        {
            this.clientId = clientId;
            this.tag = tag;
            this.timestamp = timestamp;
            this.value = value;
        }

        [DataMember]
        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        [DataMember]
        public DateTime Timestamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }

        [DataMember]
        public object Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        public override string ToString()
        {
            // A null value adds nothing after "Value=". For example, tag "T1" with no value gives
            // "Tag=T1,Value=".
            return "Tag=" + tag + ",Value=" + value;
        }

        public string ClientId
        {
            get { return clientId; }
            // Assigns only when the id differs; the end result matches a plain assignment.
            set { if (clientId != value) { this.clientId = value; } }
        }
    }
}
