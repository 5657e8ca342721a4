/*
 * Reads the count under the ndeleted key of a finished MI result record. The count stays 0 when
 * the record is missing or unfinished, or when its text does not convert.
 */
using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
	public class MIVarDeleteInfo: MIInfo
	{
		int ndeleted;

		public MIVarDeleteInfo(MIOutput record)
		{
			miOutput = record;

			Parse();
		}
		
		public int getNumberDeleted()
		{
			return ndeleted;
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
					for(int i = 0; i < results.Length; ++i)
					{
						string variable = results[i].GetVariable();
						// This is a prefix test, so any key that begins with ndeleted counts, and
						// a later match overwrites an earlier one.
						if(variable.StartsWith("ndeleted"))
						{
							MIValue val = results[i].GetMIValue();
							if(val.GetType().Name == "MIConst")
							{
								string str = ((MIConst)val).GetString();
								// A non-numeric value is swallowed and keeps the previous count.
								try
								{
									ndeleted = Convert.ToInt32(str.Trim());
								}
								catch(Exception e)
								{
								}
							}
						}
					}
				}

			}
		}
	}
}
