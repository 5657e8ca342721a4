/*
 * Holds one global variable read from a single declaration line of the variable listing: its name,
 * its type text, whether it was declared static, and the source file that MIInfoVariables sets
 * afterwards through SetFile.
 */
using System.Text.RegularExpressions;


namespace draleLia.iDebugger32.MI
{
    internal class MIGlobalVariable
    {
		private string type;
		private bool is_static;
		private string file;
		private string name = "";
		
		public MIGlobalVariable(string str)
		{
			parse(str);
		}

		public string GetName()
		{
			return name;
		}


		public string GetType()
		{
			return type;
		}


		public bool IsStatic()
		{
			return is_static;
		}


		public string GetFile()
		{
			return file;
		}
		public void SetFile(string file)
		{
			this.file = file;
		}

    private void parse(string str)
    {
      Match match = regex.Match(str);
      string val = null;
      string arr = null;
      if (match.Success)
      {
        val = match.Result("${static}");
        if (val == "static ")
        {
          is_static = true;
        }
        else
        {
          is_static = false;
        }
        name = match.Result("${name}");
        val = match.Result("${type}");
        arr = match.Result("${array}");
        if (arr != "")
        {
          type = val + " " + arr;
        }
        else
        {
          type = val;
        }
      }
    }
		
		/// <summary>
		/// The line must end in ";" followed by a literal backslash and n. For example, static int
		/// x[4];\n gives static = "static ", type = "int " (the type keeps its final space), name =
		/// "x" and array = "[4]", so the stored type is "int  [4]". Without a match the name stays
		/// "".
		/// </summary>
		static Regex regex = new Regex("(?<static>(static )?)(?<volatile>(volatile )?)(?<type>.+[ ( *)]{1})((?<name>[_a-zA-Z]+\\w*)(?<array>(\\[\\d+\\])?)){1};\\\\n");
	}
}
