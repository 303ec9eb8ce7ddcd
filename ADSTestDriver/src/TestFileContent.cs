using System;
using System.Collections.Generic;

namespace ADSTestDriver
{
    /// <summary>
    /// One case as the HMI composes it: the chosen outputs, inputs and analog devices by address.
    /// </summary>
    public class TestFileContent
    {
        public string filename { get; set; }
        public bool ignore { get; set; }
        public string comment { get; set; }
        public List<OutputTag> outputs { get; set; }
        public List<InputTag> inputs { get; set; }
        public List<AnalogTag> analogdatas { get; set; }
    }

    public class OutputTag
    {
        public String outputAddress { get; set; }
    }

    public class AnalogTag
    {
        public String analogAddress { get; set; }
    }

    /// <summary>
    /// One entry of the index alltestcases.json.
    /// </summary>
    public class TestCaseFileName
    {
        public string fileName { get; set; }
    }
}
