/*
 * Upper-cases the address, so addresses differing only in letter case give equal tags.
 */
using System;


namespace ADSTestDriver
{
    public class AdsTag : ServerTag
    {

        
        public AdsTag(string plcId, string address) : base(plcId, address.ToUpper())
        {
        }
    }
}
