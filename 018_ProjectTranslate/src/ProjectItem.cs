using System.Collections.Generic;

namespace ProjectTranslate
{
	/// <summary>
	/// One source project as read by ReadKeilFile or ReadIDE3File and written by WriteProjectFile.
	/// The tool dictionaries map an option (e.g. "-lst", or "" for extra options) to its value;
	/// gcc maps a .hrccproj property name to its value; file_dict maps a group (filter) to its files.
	/// </summary>
	public class ProjectItem
	{
		public string project_type;
		public string chip;
		public string configure;
		public string output_name;
		public Dictionary<string, string> hasm;
		public Dictionary<string, string> hicc;
		public Dictionary<string, string> evmeria;
		public Dictionary<string, string> hrco;
		public Dictionary<string, string> hlink;
		public Dictionary<string, string> output;
		public Dictionary<string, string> gcc;
		public Dictionary<string, List<string>> file_dict;
	}
}
