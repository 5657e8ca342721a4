using System;
using System.ComponentModel;
using System.Globalization;

namespace IXBEREX.ProjectManager
{
    public partial class IntSFR
    {
        /// <summary>
        /// Shows a register field's value as the name of its enumerated value (TextList[i] for
        /// ValueList[i]) and offers those names in the grid; a value with no name shows as hex.
        /// A name typed or picked goes back as that text (BitPropertyDescriptor.SetValue maps it to
        /// its value); other text is read as a number, hex with a "0x" prefix.
        /// It is nested here because a top-level BitConverter would hide System.BitConverter in the
        /// other windows of this namespace.
        /// </summary>
        public class BitConverter : TypeConverter
        {
            private string[] texts;
            private int[] values;

            public BitConverter(string[] texts, int[] values)
            {
                this.texts = texts;
                this.values = values;
            }

            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            {
                return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
            }

            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
            }

            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                string text = value as string;
                if (text == null)
                    return base.ConvertFrom(context, culture, value);
                text = text.Trim();
                if (Array.IndexOf(texts, text) >= 0)
                    return text;
                if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    return Convert.ToInt32(text.Substring(2), 16);
                return int.Parse(text, culture);
            }

            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            {
                if (destinationType == typeof(string) && value is int)
                {
                    int i = Array.IndexOf(values, (int)value);
                    if (i >= 0 && texts[i] != null)
                        return texts[i];
                    return "0x" + ((int)value).ToString("X");
                }
                return base.ConvertTo(context, culture, value, destinationType);
            }

            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return texts.Length > 0;
            }

            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                return new StandardValuesCollection(texts);
            }
        }
    }
}
