/*
 * Holds one scanner parameter definition: its name, numeric id, class, value type, value range,
 * description and enum text. An instance is either parsed from an array of text fields or built
 * from an id alone with default values. Instances sort by name, and ToString(int) prints a raw
 * value as signed when the range allows negative numbers.
 */
using System;
using System.Globalization;

namespace Syvilor.WebDocuScan.InteropScanner.Objects
{
    public class ParamDefs : IComparable
    {
        public enum paramClasses
        {
            PCT_CODETYPE,
            PCT_CODELEN,
            PCT_CODEOPT,
            PCT_IMAGING,
            PCT_MISC,
            PCT_DCSYMBOL
        };

        public enum paramTypes
        {
            PVT_BIT,
            PVT_BYTE,
            PVT_WORD,
            PVT_STRING
        };

        private readonly string m_name;
        private readonly int m_id;
        private readonly paramClasses m_class;
        private readonly paramTypes m_type;
        private readonly int m_minValue;
        private readonly int m_maxValue;
        private readonly string m_description;
        private readonly string m_enums;

        #region Properties

        public string Name
        {
            get { return m_name; }
        }

        public int Id
        {
            get { return m_id; }
        }

        public paramClasses Class
        {
            get { return m_class; }
        }

        public paramTypes Type
        {
            get { return m_type; }
        }

        public string Descr
        {
            get { return m_description; }
        }

        public string Enums
        {
            get { return m_enums; }
        }

        public int MinValue
        {
            get { return m_minValue; }
        }

        public int MaxValue
        {
            get { return m_maxValue; }
        }

        #endregion

        /// <summary>
        /// Reads fields by position: name, id, class, type, min and max, then an optional
        /// description and optional enum text. A null array leaves every field at its default: a
        /// null name and zero numbers.
        /// </summary>
        public ParamDefs(string[] items)
        {
            if (items == null)
                return;

            // The prefix match ignores case, so "param_Gain" becomes "Gain".
            if (items[0].StartsWith("PARAM_", StringComparison.OrdinalIgnoreCase))
            {
                items[0] = items[0].Substring(6);
            }

            m_name = items[0].Trim();
            // The id is parsed as a short, so text outside -32768..32767 throws OverflowException
            // even though it is stored as an int.
            m_id = short.Parse(items[1]);
            // Enum.Parse is case-sensitive here, so the text must exactly match a member name such
            // as "PCT_IMAGING". Unknown text throws ArgumentException.
            m_class = (paramClasses)Enum.Parse(typeof(paramClasses), items[2]);
            m_type = (paramTypes)Enum.Parse(typeof(paramTypes), items[3]);
            m_minValue = int.Parse(items[4]);
            m_maxValue = int.Parse(items[5]);
            m_description = string.Empty;
            m_enums = string.Empty;

            if (items.Length > 6)
            {
                m_description = items[6].Trim();
            }

            if (items.Length > 7)
            {
                m_enums = items[7].Trim();
            }
        }

        /// <summary>
        /// The name is the id in invariant form, so 42 gives "42". The value type is a word with
        /// the range 0..65535.
        /// </summary>
        public ParamDefs(int id)
        {
            m_name = id.ToString(CultureInfo.InvariantCulture);
            m_id = id;
            m_class = paramClasses.PCT_CODETYPE;
            m_type = paramTypes.PVT_WORD;
            m_minValue = 0;
            m_maxValue = 65535;
            m_description = string.Empty;
            m_enums = string.Empty;
        }

        /// <summary>
        /// Sorts the ParamDefs objects by the name of the param.
        /// </summary>
        public int CompareTo(object obj)
        {
            // A non-null instance ranks after null, so nulls sort first.
            if (obj == null)
            {
                return 1;
            }

            var param2 = obj as ParamDefs;
            // The ordinal comparison is by character code, so "Zoom" sorts before "angle".
            return string.CompareOrdinal(this.Name, param2.Name);
        }

        /// <summary>
        /// Converts the value of this instance to its equivalent Unicode character representation.
        /// </summary>
        /// <param name="val">Value to convert</param>
        /// <returns>String representing this instance</returns>
        public string ToString(int val)
        {
            string result;

            // A non-negative minimum or a bit type prints the value unchanged. With a negative
            // minimum, a byte type reads the low 8 bits as signed (255 gives "-1"), and a word
            // type reads the low 16 bits (65535 gives "-1"), assuming the default unchecked
            // context.
            if (m_minValue >= 0 || m_type == paramTypes.PVT_BIT)
            {
                result = Convert.ToString(val);
            }
            else if (m_type == paramTypes.PVT_BYTE)
            {
                result = Convert.ToString((sbyte)val);
            }
            else
            {
                result = Convert.ToString((short)val);
            }

            return result;
        }

    }
}
