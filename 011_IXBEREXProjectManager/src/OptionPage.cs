/*
 * Four smart-editing settings sit in backing fields with defaults that apply until the shell loads
 * stored values into the public properties. When OK is pressed, OnApply passes the three switches
 * to static setters of the language service. Keywords is only stored here and read back by whoever
 * reads the options store.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using IXBEREX.EvnoDex;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Tools > Options page "智能编辑选项": the C editor's smart editing switches and user
    /// keywords. The shell stores them under ...\DIALOGPAGE\IXBEREX.ProjectManager.OptionPage
    /// (values Keywords, AutoFormat, EnableParser, DisplayMembers), where CompileOption reads them;
    /// OK applies them to the language service at once.
    /// </summary>
    [ComVisible(true)]
    [Guid("5E9C2B47-81A3-4F0D-9C61-3B8E2D7A4F15")]
    public class OptionPage : DialogPage
    {
        /// <summary>
        /// Starts empty rather than null, so a reader of Keywords gets "" when no keywords were
        /// ever saved.
        /// </summary>
        private string keywords = "";
        /// <summary>
        /// All three switches default to on, so a fresh install gets formatting, parsing and member
        /// lists.
        /// </summary>
        private bool auto_format = true;
        private bool enable_parser = true;
        private bool display_members = true;

        [Category("智能编辑")]
        [DisplayName("用户关键字")]
        [Description("以逗号分隔的用户关键字")]
        public string Keywords
        {
            get { return keywords; }
            // A null assignment is stored as "", keeping the getter non-null for callers that
            // split the text on commas.
            set { keywords = value ?? ""; }
        }

        [Category("智能编辑")]
        [DisplayName("自动格式化")]
        [Description("输入时自动格式化代码")]
        public bool AutoFormat
        {
            get { return auto_format; }
            set { auto_format = value; }
        }

        [Category("智能编辑")]
        [DisplayName("语法分析")]
        [Description("分析源文件以提供成员列表和跳转")]
        public bool EnableParser
        {
            get { return enable_parser; }
            set { enable_parser = value; }
        }

        [Category("智能编辑")]
        [DisplayName("显示成员")]
        [Description("输入时显示结构成员列表")]
        public bool DisplayMembers
        {
            get { return display_members; }
            set { display_members = value; }
        }

        protected override void OnApply(PageApplyEventArgs e)
        {
            base.OnApply(e);
            // The base call runs for every behavior; only a real Apply goes on, so Cancel and
            // CancelNoNavigate leave the language service untouched.
            if (e.ApplyBehavior != ApplyKind.Apply)
                return;
            // These setters are static, so the new values take effect for every open C editor at
            // once.
            EVMERIALanguageService.SetCodeFormat(auto_format);
            EVMERIALanguageService.SetParserSwitch(enable_parser);
            EVMERIALanguageService.SetDisplayMembers(display_members);
        }
    }
}
