/*
 * Supplies the editor's method-tip provider from a plain list of Method entries. Each index-based
 * override reads the entry at that position, so indexes follow insertion order and an out-of-range
 * index throws from the list. Entries are added, found and removed by exact, case-sensitive Name
 * match.
 */
using System;
using System.Collections.Generic;

namespace IXBEREX.EvnoDex
{
    public class Methods : Microsoft.VisualStudio.Package.Methods
    {
        private List<Method> methods;

        public Methods()
        {
            methods = new List<Method>();
        }

        public override int GetCount()
        {
            return methods.Count;
        }

        public override string GetDescription(int index)
        {
            return methods[index].Description;
        }

        public override string GetName(int index)
        {
            return methods[index].Name;
        }

        public override int GetParameterCount(int index)
        {
            // A null Parameters list counts as zero parameters.
            return methods[index].Parameters == null ? 0 : methods[index].Parameters.Count;
        }

        public override void GetParameterInfo(int index, int parameter, out string name, out string display, out string description)
        {
            Parameter par = methods[index].Parameters[parameter];
            name = par.Name;
            display = par.Display;
            description = par.Description; ;
        }

        public override string GetType(int index)
        {
            return methods[index].Type;
        }

        public Method GetMethod(int index)
        {
            return methods[index];
        }

        /// <summary>
        /// There is no duplicate check, so several methods may share a name.
        /// </summary>
        public void AddMethod( Method method)
        {
            methods.Add(method);
        }

        /// <summary>
        /// Linear scan that stops at the first match.
        /// </summary>
        public bool Contains(string method_name)
        {
            foreach (Method m in methods)
            {
                if (m.Name == method_name) return true;
            }
            return false;
        }

        /// <summary>
        /// Removes only the first entry with that name; any later duplicates stay.
        /// </summary>
        public void Remove(string method_name)
        {
            for (int i = 0; i < methods.Count; i++)
            {
                if (methods[i].Name == method_name)
                {
                    methods.RemoveAt(i);
                    break;
                }
            }
        }
        public void Clear()
        {
            methods.Clear();
        }
    }
}
