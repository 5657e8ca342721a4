using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using EnvDTE;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Tool window where the user types expressions or commands for the stopped target: Enter
    /// sends the line to the debugger and the answer is added below it.
    /// </summary>
    [Guid("2F7A9C18-5D3E-4B60-A1C4-7E8B0D2F6A93")]
    public class UserCommandWindow : ToolWindowPane
    {
        private Panel control;
        private TextBox input;
        private TextBox output;

        public UserCommandWindow()
            : base(null)
        {
            this.Caption = "用户命令";
            control = new Panel();
            output = new TextBox();
            output.Multiline = true;
            output.ReadOnly = true;
            output.ScrollBars = ScrollBars.Vertical;
            output.Dock = DockStyle.Fill;
            input = new TextBox();
            input.Dock = DockStyle.Bottom;
            input.KeyDown += InputKeyDown;
            control.Controls.Add(output);
            control.Controls.Add(input);
        }

        public override IWin32Window Window
        {
            get { return control; }
        }

        private void InputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter || input.Text.Trim() == "")
                return;
            e.SuppressKeyPress = true;
            string command = input.Text.Trim();
            input.Clear();
            output.AppendText("> " + command + Environment.NewLine + Execute(command) + Environment.NewLine);
        }

        /// <summary>
        /// The debugger's answer to the line (its value when it is an expression), or why there is
        /// none.
        /// </summary>
        private string Execute(string command)
        {
            DTE dte = GetService(typeof(DTE)) as DTE;
            if (dte == null || dte.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
                return "目标未处于暂停状态";
            Expression expression = dte.Debugger.GetExpression(command, false, 1000);
            return expression.IsValidValue ? expression.Value : "无效: " + expression.Value;
        }
    }
}
