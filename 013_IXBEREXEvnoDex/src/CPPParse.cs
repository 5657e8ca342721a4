/*
 * Value structs hold a parsed method's fields, parameter list and text span, and each parameter's
 * name, display text and description.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

using EnvDTE;

namespace IXBEREX.EvnoDex
{
    public struct Method
    {
        public string Name;
        public string Description;
        public string Type;
        /// <summary>
        /// Copying a Method copies only this reference, so the copies share one list.
        /// </summary>
        public IList<Parameter> Parameters;
        public string DropDownDisplay;
        public TextSpan span;
    }

    public struct Parameter
    {
        public string Name;
        public string Display;
        public string Description;
    }
}
