/*
 * Stores, loads and evaluates file-name templates made of ordered parts: literal text, counters,
 * date stamps, random GUIDs and data-field lookups. Each template lives in a config section
 * derived from the compose name, with one multi-value key per part holding type, text, use flag
 * and order. GetExample loads a template and renders a preview in which counters show their start
 * value and fields show their raw text. GetNamingList prepares the parts for real use by parsing
 * counter ranges and stripping field brackets. ComposeName then builds one name per call from that
 * prepared list and advances each counter as it goes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using FoxSDK;

using TORLATIX.Core;
using TORLATIX.ValvaRia.Business;

namespace TORLATIX.ValvaRia.MediaDistribution
{
    /// <summary>
    /// One element of a naming template: PART_Type selects how PART_Text is interpreted, and
    /// PART_Use switches the element on or off.
    /// </summary>
    public class NamingPart
    {
        private string m_partType = null;
        public string PART_Type { get { return m_partType; } set { m_partType = value; } }
        
        private string m_partText = null;
        public string PART_Text { get { return m_partText; } set { m_partText = value; } }
        
        private bool m_partUse = false;
        public bool PART_Use { get { return m_partUse; } set { m_partUse = value; } }
        
        private int m_partOrder = 0;
        public int PART_Order { get { return m_partOrder; } set { m_partOrder = value; } }
        
        /// <summary>
        /// GetNamingList fills the three counter values for CNT parts. ComposeName reads and
        /// advances CurrentCounter, so one list instance carries numbering state across successive
        /// names.
        /// </summary>
        private long m_minCounter = int.MaxValue;
        public long MinCounter { get { return m_minCounter; } set { m_minCounter = value; } }

        private long m_maxCounter = 0;
        public long MaxCounter { get { return m_maxCounter; } set { m_maxCounter = value; } }
        
        private long m_currentCounter = 0;
        public long CurrentCounter { get { return m_currentCounter; } set { m_currentCounter = value; } }
    }

    public class MediaNaming
    {
        private BaseConfig m_config = null;

        private string m_composeName = null;
        
        /// <summary>
        /// composeName selects the config section used by loading, saving and deleting, so each
        /// compose name keeps its own set of templates.
        /// </summary>
        public MediaNaming(BaseConfig config, string composeName)
        {
            m_config = config;
            m_composeName = composeName;
        }
        
        /// <summary>
        /// Replaces the contents of partList with the parts stored for mediaType, sorted by their
        /// stored order. A null list leaves the config untouched.
        /// </summary>
        public void LoadComposition(string mediaType, List<NamingPart> partList)
        {
            if (partList != null)
            {
                partList.Clear();

                // Reads all keys selected by the mediaType pattern. SaveComposition writes keys
                // named mediaType_1, mediaType_2 and so on into the same section.
                object[] allValues = m_config.Get("Media_Naming_" + m_composeName + "]", mediaType + "*", null);

                // Das erwartete Format des Arrays lautet: NamingPart[0] = PartType, [1] = PartText, [2] = Use
                foreach(object o in allValues)
                {
                    // Entries that are not lists, or that expand to nothing, are skipped. Missing
                    // trailing elements leave the defaults of null text, unused and order 0.
                    if (BaseConfig.IsList(o))
                    {
                        object[] namingPattern = BaseConfig.Expand(o);
                        if (namingPattern.Length > 0)
                        {
                            NamingPart np = new NamingPart();
                            np.PART_Type = namingPattern[0] + "";
                            if (namingPattern.Length > 1) np.PART_Text = namingPattern[1] + "";
                            if (namingPattern.Length > 2) np.PART_Use = (namingPattern[2] + "").ToBool();
                            if (namingPattern.Length > 3) np.PART_Order = (namingPattern[3] + "").ToInt(0);
                            partList.Add(np);
                        }
                    }
                }
                // List.Sort is not stable, so parts that share an order value may come back in any
                // relative order.
                partList.Sort(delegate(NamingPart c1, NamingPart c2)
                {
                    return c1.PART_Order.CompareTo(c2.PART_Order);
                });
            }
        }
        
        /// <summary>
        /// Deletes every key matching the pattern before writing, so parts removed from the list
        /// vanish from the config. The stored order is the list position starting at 1, not the
        /// part's own PART_Order.
        /// </summary>
        public void SaveComposition(string mediaType, List<NamingPart> partList)
        {
            if (partList != null)
            {
                m_config.DeleteAllKeys("Media_Naming_" + m_composeName + "]", mediaType + "*");
                int order = 1;
                foreach (NamingPart np in partList)
                {
                    m_config.Set("Media_Naming_" + m_composeName + "]", mediaType + "_" + order, ConfigControl.DeleteAndSetMulti, np.PART_Type, np.PART_Text, np.PART_Use, order);
                    order++;
                }
            }
        }
        
        /// <summary>
        /// Renders a preview string. STR and FLD append their text unchanged, CNT shows its start
        /// value, DAT shows the current time in the given format, and RDM adds a fresh GUID. Unused
        /// parts and unknown types add nothing, and type matching ignores case.
        /// </summary>
        public string BuildComposition(List<NamingPart> partList)
        {
            string ret = "";
            foreach (NamingPart np in partList)
            {
                if (np.PART_Use)
                {
                    switch ((np.PART_Type ?? "").ToUpper())
                    {
                        case "STR":
                            ret += np.PART_Text;
                            break;
                        
                        case "CNT":
                            // Any parse or format exception is caught here, so a malformed counter
                            // contributes nothing to the preview.
                            try
                            {
                                if (!String.IsNullOrEmpty(np.PART_Text))
                                {
                                    // Counter text is a numeric format, optionally followed by a
                                    // bracketed range. For example, "000[5-99]" splits into format
                                    // "000" and "5-99]"; the last character is cut before
                                    // splitting on '-', giving min 5 and max 99.
                                    string[] tokens = np.PART_Text.Split('[');
                                    string format = (tokens.Length > 0 ? tokens[0] : "");
                                    string minCnt = "0";
                                    string maxCnt = long.MaxValue.ToString();
                                    if (tokens.Length > 1)
                                    {
                                        string[] tokens2 = tokens[1].Substring(0, tokens[1].Length - 1).Split('-');
                                        if (tokens2.Length > 0) minCnt = tokens2[0];
                                        if (tokens2.Length > 1) maxCnt = tokens2[1];
                                    }
                                    // Only the lower bound is rendered, so "000[5-99]" gives
                                    // "005", and a counter without a range formats 0.
                                    ret += minCnt.ToLong(0).ToString(format);
                                }
                            }
                            catch { }
                            break;
                        
                        case "DAT":
                            try
                            {
                                ret += DateTime.Now.ToString(np.PART_Text);
                            }
                            catch { }
                            break;
                        
                        case "RDM":
                            ret += Guid.NewGuid().ToString();
                            break;
                        
                        case "FLD":
                            ret += np.PART_Text;
                            break;
                    }
                }
            }
            return ret;
        }
        
        public string GetExample(string mediaType)
        {
            List<NamingPart> partList = new List<NamingPart>();
            LoadComposition(mediaType, partList);
            return BuildComposition(partList);
        }
        
        /// <summary>
        /// Loads the template and converts its used parts in place for ComposeName. Reuse the
        /// returned list across names so that counters keep running.
        /// </summary>
        public List<NamingPart> GetNamingList(string mediaType)
        {
            List<NamingPart> partList = new List<NamingPart>();
            LoadComposition(mediaType, partList);

            foreach (NamingPart np in partList)
            {
                if (np.PART_Use)
                {
                    switch ((np.PART_Type ?? "").ToUpper())
                    {
                        case "FLD":
                            if (!String.IsNullOrEmpty(np.PART_Text))
                            {
                                string s = np.PART_Text.Trim();
                                // After trimming, one leading '[' and one trailing ']' are
                                // stripped, so "[Title]" becomes the field name "Title" used as
                                // the data object key.
                                if (s.StartsWith("[")) s = s.Substring(1, s.Length - 1);
                                if (s.EndsWith("]")) s = s.Substring(0, s.Length - 1);
                                np.PART_Text = s;
                            }
                            break;
                        
                        case "CNT":
                            if (!String.IsNullOrEmpty(np.PART_Text))
                            {
                                string[] tokens = np.PART_Text.Split('[');
                                string minCnt = "0";
                                string maxCnt = long.MaxValue.ToString();
                                if (tokens.Length > 1)
                                {
                                    string[] tokens2 = tokens[1].Substring(0, tokens[1].Length - 1).Split('-');
                                    if (tokens2.Length > 0) minCnt = tokens2[0];
                                    if (tokens2.Length > 1) maxCnt = tokens2[1];
                                }

                                // Afterwards the text holds only the format. A range like "[5-99]"
                                // sets Min 5 and Max 99 and starts Current at 5, while a range
                                // without '-' leaves maxCnt as the text of long.MaxValue.
                                np.PART_Text = (tokens.Length > 0 ? tokens[0] : "");
                                np.MinCounter = minCnt.ToLong(0);
                                np.MaxCounter = maxCnt.ToLong(0);
                                np.CurrentCounter = np.MinCounter;
                            }
                            else
                            {
                                // A CNT part with no text counts upward from 1 using the default
                                // number formatting, since an empty format string means general
                                // format.
                                np.PART_Text = "";
                                np.MinCounter = 1;
                                np.MaxCounter = long.MaxValue;
                                np.CurrentCounter = 1;
                            }
                            break;
                    }
                }
            }
            return partList;
        }

        /// <summary>
        /// Builds one name from a list prepared by GetNamingList. Because ret starts as null, it
        /// returns null when the list is null or no part is used.
        /// </summary>
        public static string ComposeName(List<NamingPart> namingList, BaseObjects[] dataObjects)
        {
            string ret = null;
            
            if (namingList != null)
            {
                foreach(NamingPart np in namingList)
                {
                    if (!np.PART_Use) continue;

                    switch ((np.PART_Type ?? "").ToUpper())
                    {
                        case "STR":
                            ret += np.PART_Text;
                            break;
                        
                        case "CNT":
                            // With range 5-99 and format "000", successive calls produce "005",
                            // "006" and so on up to "099", and then the counter wraps back to 5.
                            ret += np.CurrentCounter.ToString(np.PART_Text);
                            np.CurrentCounter++; if (np.CurrentCounter > np.MaxCounter) np.CurrentCounter = np.MinCounter;
                            break;
                        
                        case "DAT":
                            // Unlike in BuildComposition, this is not wrapped in try, so an
                            // invalid format string throws to the caller.
                            ret += DateTime.Now.ToString(np.PART_Text);
                            break;
                        
                        case "RDM":
                            ret += Guid.NewGuid().ToString();
                            break;
                        
                        // Takes the value from the first valid data object whose indexer returns
                        // without throwing; objects that throw are skipped. An empty field name or
                        // no match appends an empty string.
                        case "FLD":
                            string val = "";
                            if (!String.IsNullOrEmpty(np.PART_Text))
                            {
                                foreach (BaseObjects o in dataObjects)
                                {
                                    if (BaseObjects.IsValid(o))
                                    {
                                        try
                                        {
                                            val = o[np.PART_Text] + "";
                                            break;
                                        }
                                        catch {}
                                    }
                                }
                            }
                            ret += val;
                            break;
                    }
                }
            }
            return ret;
        }
    }
}
