using System;
using System.Windows.Forms;

namespace ProjectTranslate
{
	static class Program
	{
		/// <summary>
		/// Started by the project manager as IDE项目文件转换工具.exe, with no arguments.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new ConvertForm());
		}
	}
}
