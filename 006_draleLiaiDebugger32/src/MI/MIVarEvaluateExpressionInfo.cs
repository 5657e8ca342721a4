/*
 * Takes the value field of a finished MI result record through MIConst.GetCString. The field stays
 * "" when the record is missing or unfinished, or when the value is not a constant.
 */
using System;

namespace draleLia.iDebugger32.MI
{
	internal class MIVarEvaluateExpressionInfo: MIInfo
	{
		private string value = "";
		
		public MIVarEvaluateExpressionInfo(MIOutput record)
		{
			miOutput = record;
			Parse();
		}

		public string GetValue()
		{
			return value;
		}

		private void Parse()
		{
			if(IsDone())
			{
				MIOutput output = GetMIOutput();
				//Get Response
				MIResultRecord result = output.GetMIResultRecord();
				

				if(result != null)
				{
					MIResult[] results = result.GetMIResults();
					MIValue val;
					string variable;
					for(int i = 0; i < results.Length; ++i)
					{
						variable = results[i].GetVariable();
						// This is a prefix match, and each hit overwrites the field, so the last
						// matching key wins.
						if(variable.StartsWith("value"))
						{
							val = results[i].GetMIValue();
							if(val.GetType().Name == "MIConst")
							{
								value = ((MIConst)val).GetCString();
							}
						}
					}
				}
			}
		}

	}
}
