/*
 * Feeds the editor's two navigation dropdowns from the method list that a shared parser keeps for
 * each file. As the caret moves, OnSynchronizeDropdowns either reselects the member whose span
 * holds the caret or rebuilds both lists through FillDropDownBars. Two static flags, shared by
 * every instance, force a rebuild: OnItemChosen sets them and each rebuild clears them. The cached
 * method list is also what OnItemChosen uses to move the caret when base navigation throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

namespace IXBEREX.EvnoDex
{
    class DropDownBars : TypeAndMemberDropdownBars
    {
        /// <summary>
        /// Static: while true, a caret outside every current member span makes the next synchronize
        /// rebuild the lists.
        /// </summary>
        public static bool detectDropMethods = true;
        /// <summary>
        /// Static: forces the next synchronize to rebuild whatever the caret position.
        /// </summary>
        public static bool refillDropMethods = false;
        private bool filled = false;
        private List<Method> methods = null;
        private EVMERIAParser parser = null;
        private EVMERIALanguageService service = null;

        public DropDownBars(EVMERIALanguageService service) 
            : base(service)
        {
            this.parser = service.Parser();
            this.service = service;
        }

        public override bool OnSynchronizeDropdowns(LanguageService language_service, IVsTextView text_view, int line,
            int col, ArrayList dropdown_types, ArrayList dropdown_members, ref int selected_type, ref int selected_member)
        {
            // FindMembers only runs once the lists are filled and no refill is forced. If it finds
            // the caret inside a member, it sets selected_member and the lists are kept. With
            // detectDropMethods false, a filled list is left untouched.
            if (!filled || refillDropMethods || (detectDropMethods && !FindMembers(dropdown_members, line, col, out selected_member)))
            {
                Source source = language_service.GetSource(text_view);
                string path = source.GetFilePath();
                // Locking the parser keeps other code that locks the same object from running
                // during the dictionary read.
                lock (parser)
                {
                    Dictionary<string, List<Method>> allMethods = parser.Methods(path);
                    if (allMethods != null)
                    {
                        // Keys are compared upper-cased, so a path differing only in case still
                        // matches, and the first such key wins.
                        string upperPath = path.ToUpper();
                        foreach (string s in allMethods.Keys)
                        {
                            if (s.ToUpper() == upperPath)
                            {
                                methods = allMethods[s];
                                break;
                            }
                        }
                    }
                }

                // If no key matched, filled stays false and the next call tries again, while
                // methods keeps any list found earlier.
                if (methods != null)
                {
                    FillDropDownBars(methods, dropdown_types, dropdown_members, line, col, ref selected_type, ref selected_member);
                    filled = true;
                }
                detectDropMethods = false;
                refillDropMethods = false;
            }
            return true;
        }

        private void FillDropDownBars(List<Method> methods ,ArrayList dropdown_types, ArrayList dropdown_members,int line ,int col , ref int selected_type, ref int selected_member)
        {
            dropdown_types.Clear();

            //默认为global
            dropdown_types.Add(new DropDownMember("Global", new TextSpan(), 1, DROPDOWNFONTATTR.FONTATTR_PLAIN));
            selected_type = 0;

            //载入所有函数至csharp的第二个dropdown中
            dropdown_members.Clear();
            DropDownMember selectedMember = null;
            for (int i = 0; i < methods.Count; ++i)
            {
                // Methods with a negative start line stay out of the dropdown.
                if (methods[i].span.iStartLine >= 0)
                {
                    DropDownMember member = new DropDownMember(methods[i].DropDownDisplay, methods[i].span,
                        72, DROPDOWNFONTATTR.FONTATTR_PLAIN);
                    dropdown_members.Add(member);
                    // Re-sorting after every add means a member's final index is not i, so the
                    // selection is found with IndexOf after the loop. If several spans hold the
                    // caret, the last in methods order wins.
                    dropdown_members.Sort();
                    if (TextSpanHelper.ContainsInclusive(methods[i].span, line, col))
                        selectedMember = member;
                }
            }
            // If no span holds the caret, selected_member keeps the caller's value.
            if (selectedMember != null)
                selected_member = dropdown_members.IndexOf(selectedMember);
        }

        /// <summary>
        /// The activation of item.
        /// </summary>
        /// <param name="combo">Index of the dropdown bar (0 for left- and 1 for right- dropdown bar).</param>
        /// <param name="entry">Index of the entry in the dropdown bar</param>
        public override int OnItemChosen(int combo, int entry)
        {
            try
            {
                // Both flags make the next synchronize rebuild instead of trusting the current
                // selection.
                detectDropMethods = true;
                refillDropMethods = true;
                return base.OnItemChosen(combo, entry);
            }
            catch (Exception ex)
            {
                // When base navigation throws, the entry text is matched against each cached
                // method's Name and the caret goes to every match's start, so the last duplicate
                // decides.
                string name = "";
                GetEntryText(combo, entry, out name);
                foreach (Method method in this.methods)
                {
                    if (name.Equals(method.Name))
                    {
                        IVsTextManager GetService = service.GetService(typeof(SVsTextManager)) as IVsTextManager;

					    //jump to source.
					    IVsTextView view = null;
                        if (GetService != null)
                        {
                            // The first argument requests a view that has focus, and the null
                            // buffer allows any buffer.
                            GetService.GetActiveView(1, null, out view);
                        }
                        if(view != null)
					    {
						    view.SendExplicitFocus();
						    view.SetCaretPos(method.span.iStartLine, method.span.iStartIndex);
					    }
                    }
                }
                // The exception is reported only after the fallback, and 0 is returned either way.
                Configuration.ExceptionShoot(ex);
                return 0;
            }
        }

        /// <summary>
        /// Returns the index of the first member whose span holds line and col inclusively, or -1
        /// with false.
        /// </summary>
        private bool FindMembers(ArrayList members, int line, int col, out int select)
        {
            int result = -1;
            try
            {
                for (int i = 0; i < members.Count; ++i)
                {
                    DropDownMember member = members[i] as DropDownMember;
                    if (TextSpanHelper.ContainsInclusive(member.Span, line, col))
                    {
                        result = i;
                        break;
                    }
                }

                select = result;

                if (select == -1)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // If an entry is not a DropDownMember, for example, select becomes the count and
                // false makes the caller rebuild.
                select = members.Count;
                Configuration.ExceptionShoot(ex);
                return false;
            }
        }
    }
}
