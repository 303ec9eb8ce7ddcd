/*
 * Defines the shared shape of a communication client: connection and data-change events,
 * connection state, reads, writes, tag type lookup and variable info lookup. All of these are left
 * to subclasses. The one shared helper turns an incoming value into the .NET type a tag needs.
 * String input is parsed by type name, and any other input goes through the Convert class.
 */
using System;
using System.Collections.Generic;


namespace ADSTestDriver
{
    public abstract class CommunicationClientBase : ICommunicationClient
    {
        public abstract event ClientConnectedEventHandler Connected;
        public abstract event DataChangeNotificationEventHandler DataChange;

        public abstract string Identifier { get; }

        public abstract bool IsConnected { get; protected set; }

        public abstract void WriteValue(string tag, object value);
        public abstract void WriteAnyStringValue(string plcId, long indexGroup, long indexOffSet, string value);

        public abstract void Stop();

        public abstract object ReadValue(string tag);

        public abstract Type GetTypeForTag(String tag);

        public abstract List<VariableInfo> GetVariableInfos(List<string> tags);

        /// <summary>
        /// Returns a new boxed value of the requested type. It throws ApplicationException for
        /// unsupported string targets, and FormatException or OverflowException from the parse
        /// calls when the text doesn't fit.
        /// </summary>
        protected object ConvertToType(object value, Type type)
        {
            object retval;

            // String input is parsed with the current culture. For example, "3.5" may fail or read
            // differently where the decimal separator is a comma, and Boolean.Parse accepts "true"
            // or "False" but throws on "1".
            if (value is String)
            {
                string StringValue = (string)value;

                if (type.Equals(typeof(UInt32)))
                {
                    retval = UInt32.Parse(StringValue);
                }
                else if (type.Equals(typeof(Int32)))
                {
                    retval = Int32.Parse(StringValue);
                }
                else if (type.Equals(typeof(UInt16)))
                {
                    retval = UInt16.Parse(StringValue);
                }
                else if (type.Equals(typeof(Int16)))
                {
                    retval = Int16.Parse(StringValue);
                }
                else if (type.Equals(typeof(Byte)))
                {
                    retval = byte.Parse(StringValue);
                }
                else if (type.Equals(typeof(Double)))
                {
                    retval = Double.Parse(StringValue);
                }
                else if (type.Equals(typeof(Single)))
                {
                    retval = Single.Parse(StringValue);
                }
                else if (type.Equals(typeof(Boolean)))
                {
                    retval = Boolean.Parse(StringValue);
                }
                else if (type.Equals(typeof(SByte)))
                {
                    retval = SByte.Parse(StringValue);
                }
                else
                {
                    // Int64, UInt64 and String are not in this list, so string input for those
                    // targets ends here.
                    throw new ApplicationException("Unsupported type " + type.ToString());
                }

            }
            else if (type.Equals(typeof(Single)))
            {
                // Non-string values bound for Single take this branch. For example, a boxed double
                // 1.5 becomes 1.5f.
                retval = Convert.ToSingle(value);
            }
            else
            {
                // Needs a value that implements IConvertible. A null value converted to a value
                // type throws InvalidCastException.
                retval = Convert.ChangeType(value, type);
            }
            return retval;
        }
    }
}
