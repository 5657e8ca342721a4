/*
 * Declares two plain value structs with public fields: IAP carries a chip's IAP routine file and
 * addresses, which ChipConfig.GetIapInfo returns and DebugConfig.SetChipInfo copies field by
 * field, and Parameter holds string-only settings entries.
 */
using System.Windows.Forms;
using System.Resources;

namespace Configuration
{
    public struct IAP
    {
        public string name;
        public uint init;
        public uint erase;
        public uint erase_selector;
        public uint program_page;
        public uint uninit;
        public uint verify;
        public uint size;
        public uint page;
        public uint soft_break;
    }

    public struct Parameter
    {
        public string para_name;
        public string default_value;
        public string control_type;
        public string value_type;
        public string category;
        public string para;
        public string text_list;
        public string text;
        public string other;
        public string ishow;
        public string note;
    }

}
