/*
 * Exposes a file node's properties to the property browser and to automation: a read-only URL read
 * from the node, and a class name taken from the localized file-properties resource.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Project;
using MSBuild = Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using EnvDTE;
using IXBEREX.Configuration;
using Compiler;

namespace IXBEREX.ProjectManager
{
	[CLSCompliant( false )]
	[ComVisible( true )]
	public class EVMERIAFileNodeProperties : NodeProperties
	{
		[SRCategory( SR.Misc )]
		[LocDisplayName( SR.URL )]
		[SRDescription( SR.URL )]
		[AutomationBrowsable( true )]
		public string URL
		{
			get
			{
				// Reads the URL from the wrapped node on every access, so a rename shows up at
				// once.
				return Node.Url;
			}
		}

		public EVMERIAFileNodeProperties( EVMERIAFileNode node ):base(node)
		{
		}

		public override string GetClassName()
		{
			return SR.GetString( SR.FileProperties, System.Globalization.CultureInfo.CurrentUICulture );
		}
	}
}
