namespace IXBEREX.HSManager
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Collections.Generic;

	using Microsoft.VisualStudio;
	using Microsoft.VisualStudio.Shell;
	using Microsoft.VisualStudio.Package;
	using Microsoft.Win32;
	using Microsoft.VisualStudio.TextManager.Interop;

	/// <summary>
	/// This is only a starting point for writing a language service. Many methods can be overridden to extend the functionality and provide more LanguageService specific features.
	/// Additional helper classes can be added to further extend the capabilities of the language service.
	/// 
	/// An instance of this object will be created for each language that is registered within Visual Studio.
	/// </summary>
	[System.Runtime.InteropServices.Guid("5a6072c6-a54f-4e38-8b8b-f066c18a1366")]
	public class HSLanguageService : LanguageService
	{
		/// <summary>
		/// Maps a file path to its processor configuration; keys are exact path strings.
		/// </summary>
		static Dictionary<string, string> processor = new Dictionary<string,string>();
		public static bool processor_modified = false;
        public static void SetProcessor(string filename, string value)
        {
            lock (processor)
            {
				if (processor.ContainsKey(filename))
					processor[filename] = value;
				else
					processor.Add(filename, value);
            }
			// The flag is never cleared here, so once any processor is set, every later focus on a
			// file with a processor reloads keywords.
			processor_modified = true;
        }

		public static String Processor(String path)
		{
			if (processor.ContainsKey(path))
				return processor[path];
			return null;
		}

		#region Fields
		private LanguagePreferences m_preferences;
		private HsScanner m_scanner;
		private HsViewFilter filter;
		#endregion


		/// <summary>
		/// The default constructor.
		/// </summary>
		public HSLanguageService()
		{
		}

		#region Methods
		public override string GetFormatFilterList()
		{
			return "HS File (*.S)\n*.S";
		}


		public override LanguagePreferences GetLanguagePreferences()
		{
			if (m_preferences == null)
			{
                m_preferences = new LanguagePreferences(this.Site, typeof(HSLanguageService).GUID, this.Name);
				m_preferences.Init();
			}

			return m_preferences;
		}

		public override IScanner GetScanner(IVsTextLines buffer)
		{
			if (m_scanner == null)
				m_scanner = new HsScanner(buffer);
			return m_scanner;
		}

		public override string Name
		{
			get { return "HR32Bit ASM Language"; }
		}


		/// <summary>
		/// When implemented by a derived class, parses the source based on the information provided in the ParseRequest.
		/// </summary>
		/// <param name="req">A ParseRequest that contains all the information needed for processing a source file.</param>
		/// <returns>An AuthoringScope object that is used for statement completion and Quick Info tips.</returns>
		public override AuthoringScope ParseSource(ParseRequest req)
		{
			HSLanguageService.HRAuthoringScope res = new HSLanguageService.HRAuthoringScope();
			// With keyword display turned off, an empty list is returned so completion shows
			// nothing.
			if (!Configuration.DisplayKeywords)
			{
				res.SetDeclarations(new EmptyDeclarations());
				return res;
			}
			
			if (req.Reason == ParseReason.DisplayMemberList)
			{
				// No completion is offered inside comments or strings.
				if ((req.TokenInfo.Type != TokenType.Comment) && (req.TokenInfo.Type != TokenType.String))
					res.SetDeclarations(new HsDeclarations());
				
				return res;
			}

			return res;
		}

		public override ViewFilter CreateViewFilter(CodeWindowManager mgr, IVsTextView newView)
		{
			filter = new HsViewFilter(mgr, newView);
			filter.SetService(Site);
			return filter;
		}

		public override Source CreateSource(IVsTextLines buffer)
		{
			int i;
			buffer.GetSize(out i);
			return new HSSource(this, buffer, GetColorizer(buffer));
		}

		public override void OnIdle(bool periodic)
		{
			Source src = GetSource(this.LastActiveTextView);
			// LastParseTime is reset once it reaches Int32.MaxValue >> 12, which is 524287.
			if (src != null && src.LastParseTime >= Int32.MaxValue >> 12)
				src.LastParseTime = 0;
			base.OnIdle(periodic);
		}

		public override void Initialize()
		{
			base.Initialize();
			try
			{
				Configuration.Insts.Clear();

				// Add Cortex-M0
				Configuration.Insts.Add("Cortex-M0", "\\..\\..\\Configure\\arm\\InsSet_m0.ins");

				// Keywords come from the first recorded processor; when none is recorded, indexing
				// fails and the exception is swallowed, leaving the keywords unloaded.
				string[] configure_files = processor.Values.ToArray();
				Configuration.InitialKeywords(configure_files[0]);
			}
			catch (System.Exception)
			{
			}
		}

		internal class HRAuthoringScope : AuthoringScope
		{
			private Declarations declarations;

			public void SetDeclarations(Declarations decs)
			{
				declarations = decs;
			}

			public override string GetDataTipText(int line, int col, out TextSpan span)
			{
				span = new TextSpan();
				return null;
			}

			public override Declarations GetDeclarations(IVsTextView view, int line, int col, TokenInfo info, ParseReason reason)
			{
				return declarations;
			}

			public override Methods GetMethods(int line, int col, string name)
			{
				return null;
			}

			public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span)
			{
				span = new TextSpan();
				return null;
			}
		}
		#endregion
	}
}
