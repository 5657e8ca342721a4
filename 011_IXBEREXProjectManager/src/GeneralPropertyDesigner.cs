/*
 * Exposes the General page to COM, pairing a GeneralPropertyControl with the title 通用.
 */
using System;
using System.Runtime.InteropServices;

namespace IXBEREX.ProjectManager {
	[ComVisible(true), Guid("F4FCA759-5CB5-41F4-BD7C-82C7E7A6E722")]
	public class GeneralPropertyDesigner : EVMERIAProjectDesigner {
		public GeneralPropertyDesigner(){
			control = new GeneralPropertyControl(this);
			title = "通用";
		}

		/// <summary>
		/// Refills the control's fields from the project properties.
		/// </summary>
		protected override void BindProperties() {
			((GeneralPropertyControl)control).BindProperties();
		}
	}
}
