using System;
using System.Collections.Generic;
using System.IO;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// Groups the globals of an info variables reply by source file. Files appear in reply order.
    /// </summary>
    internal class MIInfoVariables : MIInfo
    {
        Dictionary<string, List<MIGlobalVariable>>  globals = null;

        public MIInfoVariables(MIOutput record) 
        {
			miOutput = record;
			Parse();
        }

        public Dictionary<string, List<MIGlobalVariable>> GetVariables()
        {
			return globals;
        }

		private void Parse()
		{
			globals = new Dictionary<string, List<MIGlobalVariable>>();
			if(IsDone())
			{
				MIOutput output = GetMIOutput();
				//Get Response
				MIOOBRecord[] ooblist = output.GetMIOOBRecords();

				if(ooblist != null)
				{
					// State 0 means no file header yet. State 1 means the next record is a file
					// name. State 2 means declarations are being read. State 3 means an assembler
					// file whose lines are skipped.
					int state = 0;
					string curr_file = "";
					int bracket_count = 0;
					foreach(MIOOBRecord oob in ooblist)
					{
						string str = oob.toString();
						// Strips the ~" opening and the closing quote, with or without a trailing
						// newline, from console-stream records.
						if(str.StartsWith("~\""))
						{
							str = str.Substring(2);
						}
						if(str.EndsWith("\"\n"))
						{
							str = str.Substring(0, str.Length - 2);
						}
						if(str.EndsWith("\""))
						{
							str = str.Substring(0, str.Length - 1);
						}
						// An escaped "\nNon" starts the non-debugging symbols section. Everything
						// from here on is ignored.
						if( str.StartsWith("\\nNon"))
						{
							//"\nNon" end of the stream
							state = 0;
							return;
						}
						if(str.StartsWith("\nFile") || str.StartsWith("\\nFile"))
						{
							//indicate a new file
							state = 1;
						}
						else if(state == 1)
						{
							//next line is the file name
							curr_file = str.Substring(0, str.LastIndexOf(':'));
							
							// Assembler files (.S or .s) enter state 3, so their lines never reach
							// MIGlobalVariable.
							if(Path.GetExtension(curr_file).ToUpper() == ".S")
							{
								state = 3;
							}
							else
							{
								// A file header that repeats appends to the existing list.
								if(!globals.ContainsKey(curr_file))
								{
									List<MIGlobalVariable> list = new List<MIGlobalVariable>();
									globals.Add(curr_file, list);
								}
								state = 2;
							}
						}
						else if(state == 2)
						{
							// GDB puts the line number first, as in "3:\tstatic int s_static;\n"; it goes
							// before the declaration is read, so "static " starts the line.
							str = System.Text.RegularExpressions.Regex.Replace(str, @"^\d+:\\t", "");
							//we are getting the variable
							bracket_count += GetBracketCount(str);
							//ignore the definition of struct or union
							if(bracket_count == 0)
							{
								//new MIGlobalVariable
								MIGlobalVariable global_var = new MIGlobalVariable(str);
								//check if the variable has a name
								//this check result from the problem by gcc
								//'static const unsigned char TRIS@0x81F[] = {0xfd,0x00,} ;\n'
								//gcc reports this as variable 'TRIS' with type unsigned char
								////'static const unsigned char TRIS@0x81F[]'
								if(global_var.GetName() != "")
								{
									// Reached only when braces are balanced, so the lines inside a
									// struct or union body are skipped.
									global_var.SetFile(curr_file);
									globals[curr_file].Add(global_var);
								}
							}
						}
					}
				}
			}
			return;
		}

		/// <summary>
		/// Net brace count of one line. "struct point {" gives 1 and "} origin;" gives -1, so the
		/// closing line is parsed as the declaration.
		/// </summary>
		private int GetBracketCount(string s)
		{
			int count = 0;
			foreach(char c in s)
			{
				if(c == '{')
				{
					count++;
				}
				else if(c == '}')
				{
					count--;
				}
			}
			return count;
		}

    }
}
