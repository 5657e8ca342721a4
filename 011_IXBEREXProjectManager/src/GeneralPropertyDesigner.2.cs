/*
 * COM-visible project designer that hosts a GeneralPropertyControl with a fixed title and leaves
 * property binding to that control.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Project;

namespace IXBEREX.ProjectManager {
	[ComVisible(true)]
	[Guid("F4FCA759-5CB5-41F4-BD7C-82C7E7A6E722")]
	public class GeneralPropertyDesigner : EVMERIAProjectDesigner {

		public GeneralPropertyDesigner() {
			control = new GeneralPropertyControl( this );
			title = "通用";
		}

		protected override void BindProperties() {
			( ( GeneralPropertyControl )( object )control ).BindProperties();
		}
	}
}
