/*
 * Device keeps two fixed ten-slot string arrays for input and output tags, filled from the first
 * empty slot. The other classes are plain property bags with public getters and setters and no
 * behavior. They form a tree under Root: lists of matching outputs, affected inputs and analog
 * devices, with nested error flags and min/max values. Their lowercase property names match the
 * names Newtonsoft.Json, imported here, maps by default.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using TwinCAT.Ads;
using Newtonsoft.Json;

namespace ADSTestDriver
{
    public class Device
    {
        /// <summary>
        /// Both arrays hold ten tags; a tag beyond that is not stored.
        /// </summary>
        const int INPUTTAG = 10;
        const int OUTPUTTAG = 10;

        /// <summary>
        /// Starts empty and is not changed by any code in this class.
        /// </summary>
        public String ROOTPATH = "";
        public String[] inputTags = new String[INPUTTAG];
        public String[] outputTags = new String[OUTPUTTAG];

        /// <summary>
        /// Fills every slot with "" so the Length checks in the setters never see null.
        /// </summary>
        public Device()
        {
            for (int i = 0; i < INPUTTAG; i++)
            {
                inputTags[i] = "";
            }

            for (int i = 0; i < OUTPUTTAG; i++)
            {
                outputTags[i] = "";
            }
        }

        /// <summary>
        /// Puts the tag in the first slot whose string is empty. When all ten slots are taken, the
        /// tag is dropped without an error. An empty tag leaves its slot looking free, so the next
        /// call writes over it.
        /// </summary>
        public void SetInputTag(String tag)
        {
            for (int i = 0; i < INPUTTAG; i++)
            {
                if (inputTags[i].Length == 0)
                {
                    inputTags[i] = tag;
                    break;
                }
            }
        }

        /// <summary>
        /// Same first-empty-slot rule as SetInputTag, applied to the ten output slots.
        /// </summary>
        public void SetOutputTag(String tag)
        {
            for (int i = 0; i < OUTPUTTAG; i++)
            {
                if (outputTags[i].Length == 0)
                {
                    outputTags[i] = tag;
                    break;
                }
            }
        }



    }
    public class Affectedinput
    {
        public string input { get; set; }
        public bool currentoutput { get; set; }
        public bool dataprocessed { get; set; }
        public bool value { get; set; }
        public int delay { get; set; }
        public bool ignoreCase { get; set; }
        public Errorinput errorinput { get; set; }
        public bool alreadyUsed { get; set; }
    }

    public class Analogdevice
    {
        public string address { get; set; }
        public string comment { get; set; }
        public bool dataprocessed { get; set; }
        /// <summary>
        /// Holds the min and max bounds for this device; it is null until assigned.
        /// </summary>
        public Values values { get; set; }
        public int delay { get; set; }
        public bool ignoreCase { get; set; }
        public Erroranalog erroranalog { get; set; }
        public int duration { get; set; }
        public bool keepmiddle { get; set; }
        public bool minToMax { get; set; }
        public bool minMaxMin { get; set; }
        public bool alreadyUsed { get; set; }
        public int analogDataType { get; set; }
    }

    public class Erroranalog
    {
        public bool state { get; set; }
        public bool nodata { get; set; }
        public bool randomdata { get; set; }
    }

    public class Errorinput
    {
        public bool state { get; set; }
        public bool alwaysactive { get; set; }
        public bool alwaysinactive { get; set; }
    }

    public class Matchingoutput
    {
        public string output { get; set; }
        public bool matchingstate { get; set; }
        public bool currentvalue { get; set; }
        public bool ignoreCase { get; set; }
        public bool notified { get; set; }
        public bool alreadyUsed { get; set; }
        public string comment { get; set; }
    }

    /// <summary>
    /// The list properties start null until assigned, so callers must check before iterating.
    /// </summary>
    public class Root
    {
        public List<Matchingoutput> matchingoutputs { get; set; }
        public bool ignore { get; set; }
        public string comment { get; set; }
        public List<Affectedinput> affectedinputs { get; set; }
        public List<Analogdevice> analogdevices { get; set; }
    }

    public class Values
    {
        public int max { get; set; }
        public int min { get; set; }
    }

    public class InputTag
    {
        public bool alreadyUsed { get; set; }
        public String inputAddress { get; set; }
    }

}
