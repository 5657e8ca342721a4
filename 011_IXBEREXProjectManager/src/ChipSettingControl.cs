namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// The chip shown in the device page's property grid; ChipEditor picks another one.
    /// </summary>
    public class ChipSettingControl
    {
        public string Chip = "";

        public override string ToString()
        {
            return Chip;
        }
    }

    /// <summary>
    /// The configuration word of a chip shown in the device page's property grid; ConfigEditor
    /// edits it.
    /// </summary>
    public class ConfigSettingsControl
    {
        public string Chip = "";
        public string ConfigStr = "";

        public override string ToString()
        {
            return ConfigStr;
        }
    }
}
