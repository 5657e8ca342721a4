/*
 * Shows a project's type, output directory and output file name, and writes edits back through the
 * designer's project manager. BindProperties fills the fields from stored properties. Each text
 * box commits when it loses focus, but only if its trimmed text differs from the stored value and
 * passes its check; otherwise it restores the stored value. Accepted edits mark both the project
 * file and the designer dirty.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.IO;

namespace IXBEREX.ProjectManager {
	public partial class GeneralPropertyControl : UserControl {
		public GeneralPropertyDesigner designer;
		/// <summary>
		/// Allows 1 to 100 characters: a letter, digit or underscore first, then those or spaces;
		/// "my app" passes, "a-b" fails.
		/// </summary>
		public Regex target_rx = new Regex("^([a-zA-Z0-9_]{1})([a-zA-Z0-9_ ]{0,99})$");

		public GeneralPropertyControl(GeneralPropertyDesigner designer) {
			InitializeComponent();
			this.designer = designer;
			output_txt.LostFocus += OutputLostFocus;
			target_txt.LostFocus += TargetLostFocus;

			output_group.Text = "输出信息";
			label2.Text = "项目类型:";
			label1.Text = "输出目录:";
			label3.Text = "输出文件:";
		}

		/// <summary>
		/// EVMERIALib gives .hrlib, ES32Lib gives .a, and any other project type gives .hex.
		/// </summary>
		public void BindProperties() {
			type_label.Text = designer.ProjectMgr.GetProjectProperty("ProjectType", false);
			if(type_label.Text == "EVMERIALib") {
				ext_label.Text = ".hrlib";
			} else if(type_label.Text == "ES32Lib") {
				ext_label.Text = ".a";
			} else {
				ext_label.Text = ".hex";
			}
			output_txt.Text = designer.ProjectMgr.GetProjectProperty("TargetPath", false);
			target_txt.Text = designer.ProjectMgr.GetProjectProperty("Name", false);
		}

		private void OutputLostFocus(object sender, EventArgs arg) {
			string xpath = designer.ProjectMgr.GetProjectProperty("TargetPath", false);
			string opath = (sender as TextBox).Text.Trim();
			if(xpath != opath) {
				if(!OutputValidation(opath)) {
					(sender as TextBox).Text = xpath;
					return;
				}
				designer.ProjectMgr.SetProjectProperty("TargetPath", opath);
				designer.ProjectMgr.SetProjectFileDirty(true);
				designer.IsDirty = true;
			}
		}

		/// <summary>
		/// A path containing a colon is checked as given, and any other path relative to the
		/// project file's folder. A missing folder counts as valid only if creating and deleting it
		/// throws nothing.
		/// </summary>
		private bool OutputValidation(string path) {
			if(path.Contains(":")) {
				if(Directory.Exists(path)) {
					return true;
				} else {
					try {
						Directory.CreateDirectory(path);
						Directory.Delete(path);
						return true;
					} catch(Exception) {
						return false;
					}
				}
			} else {
				string epath = Path.GetDirectoryName(designer.ProjectMgr.Url);
				string apath = Path.Combine(epath, path);
				if(Directory.Exists(apath)) {
					return true;
				} else {
					try {
						Directory.CreateDirectory(apath);
						Directory.Delete(apath);
						return true;
					} catch(Exception) {
						return false;
					}
				}
			}
		}

		private void TargetLostFocus(object sender, EventArgs arg) {
			string xname = designer.ProjectMgr.GetProjectProperty("Name", false);
			string oname = (sender as TextBox).Text.Trim();
			if(xname != oname) {
				if(!target_rx.IsMatch(oname)) {
					(sender as TextBox).Text = xname;
					return;
				}
				designer.ProjectMgr.SetProjectProperty("Name", oname);
				designer.ProjectMgr.SetProjectFileDirty(true);
				designer.IsDirty = true;
			}
		}
	}
}
