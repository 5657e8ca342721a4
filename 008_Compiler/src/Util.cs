/*
 * Helpers that toggle the shared CompileOption.Compiling flag around a build and derive an ABI
 * name from a processor string.
 */
using System;
using Configuration;

namespace Compiler
{
	class Util
	{
			
		internal static void StartCompiling()
		{
			CompileOption.Compiling=true;
		}
		
		internal static void EndCompiling()
		{
			Configuration.BuildSingleFile=null;
			CompileOption.Compiling=false;
		}
		#region 工具函数
		/// <summary>
		/// Letters are tested anywhere in the uppercased name: "RV32IMAFDC" gives "ilp32d", "RV32E"
		/// gives "ilp32e", and a name without "32" starts from "lp64".
		/// </summary>
		public static string GetRV32mabi(string processor)
		{
			string p = processor.ToUpper();
			string rvmabi = "";
			
			if(p.Contains("32"))
				rvmabi = "ilp32";
			else
				rvmabi = "lp64";
			
			if(p.Contains("E"))
				rvmabi += "e";
			
			if(p.Contains("D"))
				rvmabi += "d";
			else if(p.Contains("F"))
				rvmabi += "f";
				
			return rvmabi;
		}
		#endregion
	}
}
