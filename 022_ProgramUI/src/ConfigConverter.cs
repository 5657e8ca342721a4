using System.ComponentModel;

namespace ProgramUI
{
    // 单选框: a config item's property row offers its texts as a drop-down list; the text chosen is
    // the property value, which the config dialog maps back through the value list.
    public class ConfigConverter : StringConverter
    {
        private string[] texts;
        private string[] values;

        public ConfigConverter(string[] texts, string[] values)
        {
            this.texts = texts;
            this.values = values;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return true; }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) { return true; }
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(texts);
        }
    }
}
