/*
 * Supplies completion entries to the language service's Declarations list. HDeclaration holds a
 * name, glyph index, description and global flag. HDeclarations keeps these in a private list that
 * the base class reads by index through its overrides. OnCommit decides what text goes into the
 * buffer and raises EVMERIAViewFilter's declaration flag whenever an entry is picked. GetBestMatch
 * keeps shortening the typed text until something matches, unless Configuration.FindNothingClose
 * is set.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.VisualStudio.Package;

namespace IXBEREX.EvnoDex
{
    public class HDeclaration : IComparable
    {
        public string name;
        public int type_image_index;
        public string description;
        public int is_global;

        public HDeclaration(string name, int type_image_index, string description, int global)
        {
            this.name = name;
            this.type_image_index = type_image_index;
            this.description = description;
            this.is_global = global;
        }

        public int CompareTo(object obj)
        {
            // A non-HDeclaration argument throws InvalidCastException, and a null argument fails
            // when its name is read.
            HDeclaration decArg = (HDeclaration)obj;
            // Ordering is by name only, so Sort groups entries alphabetically whatever their glyph
            // or global flag.
            return name.CompareTo(decArg.name);
        }
    }

    public class HDeclarations : Declarations
    {
        List<HDeclaration> declarations;

        //Default constructor
        public HDeclarations()
        {
            declarations = new List<HDeclaration>();
        }

        /// <summary>
        /// The caller's list is copied into a new list, so later Add, Delete or Sort calls leave
        /// decList untouched; the HDeclaration objects themselves are shared.
        /// </summary>
        public HDeclarations(List<HDeclaration> decList)
        {
            HDeclaration[] decArray = new HDeclaration[decList.Count];
            decList.CopyTo(decArray);

            //Then convert the new array to list 
            declarations = decArray.ToList<HDeclaration>();
        }

        //Add a new delcaration
        public void AddDeclarations(HDeclaration declaration)
        {
            declarations.Add(declaration);
        }

        //Number of items in declaration list
        public override int GetCount()
        {
            return declarations.Count;
        }

        //Accessor function get the item description
        public override string GetDescription(int index)
        {
            return declarations[index].description;
        }

        //Remove an specific index of the list
        public void DeleteDeclaration(int index)
        {
            // This indexes directly, so an index outside 0..Count-1 throws
            // ArgumentOutOfRangeException.
            declarations.RemoveAt(index);
            return;
        }

        public int GetGlobalFlag(int index)
        {
            return declarations[index].is_global;
        }

        //Accessor funtion get the item display text
        public override string GetDisplayText(int index)
        {
            string displayText = null;

            // An out-of-range index yields null instead of throwing.
            if (index >= 0 && index < declarations.Count)
            {
                displayText = declarations[index].name;
            }

            return displayText;
        }

        //Accessor function get the item Glyph
        public override int GetGlyph(int index)
        {
            int imageIndex = -1;

            // An out-of-range index returns -1, meaning no glyph.
            if (index >= 0 && index < declarations.Count)
            {
                imageIndex = declarations[index].type_image_index;
            }
            return imageIndex;
        }

        //Accessor function get the item name
        public override string GetName(int index)
        {
            return declarations[index].name;
        }

        //Sort the array
        public void Sort()
        {
            declarations.Sort();
        }

        //Determines the text to be committed to the buffer. 
        //This function should be called by the associated AuthoringSink's OnCommit function.
        public override string OnCommit(Microsoft.VisualStudio.TextManager.Interop.IVsTextView textView,
            string textSoFar, char commitCharacter, int index, ref Microsoft.VisualStudio.TextManager.Interop.TextSpan initialExtent)
        {
            // index is the chosen entry's position; only a non-negative one commits anything.
            if (index > -1)
            {
                // When the typed text is just a member-access operator, the operator is kept in
                // front of the base result. For example, "->" with a base result of "x" commits
                // "->x".
                if (textSoFar.Equals(".") || textSoFar.Equals("->"))
                {
                    string tmpstr = base.OnCommit(textView, textSoFar, commitCharacter, index, ref initialExtent);
                    EVMERIAViewFilter.SetDeclarationFlag(true);
                    return textSoFar + tmpstr;
                }
                // Both commit paths set the view filter's declaration flag before returning.
                EVMERIAViewFilter.SetDeclarationFlag(true);
                return base.OnCommit(textView, textSoFar, commitCharacter, index, ref initialExtent);
            }
            else //symbol not in the list
            {
                return "";
            }
        }

        public override void GetBestMatch(string value, out int index, out Boolean uniqueMatch)
        {
            try
            {
                // The base matcher runs first on the full text; the loop below runs only if it
                // reports index -1.
                base.GetBestMatch(value, out index, out uniqueMatch);
                string tempValue = value;
                if (!Configuration.FindNothingClose)
                {
                    // Drops one trailing character per pass and retries. For example, "strcpyz"
                    // tries "strcpy" next, and so on, stopping at the first prefix with a match or
                    // at the empty string.
                    while (index == -1 && tempValue.Length > 0)
                    {
                        tempValue = tempValue.Remove(tempValue.Length - 1);
                        base.GetBestMatch(tempValue, out index, out uniqueMatch);
                    }
                }
            }
            catch(Exception e)
            {
                // On any exception, a single base match on the full value still assigns both out
                // parameters; the exception is then reported.
                base.GetBestMatch(value, out index, out uniqueMatch);
                Configuration.ExceptionShoot(e);
            }
        }
    }
}
