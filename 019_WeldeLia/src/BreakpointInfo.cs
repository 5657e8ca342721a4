using System;


namespace WeldeLia
{
    [Serializable]
       
    public enum enum_BP_TYPE
    {
        // BPT_NONE
        // The breakpoint is not set on any piece of code or data. 
        BPT_NONE = 0,
        // BPT_CODE
        // The breakpoint is a code breakpoint. 
        BPT_CODE = 1,
        // BPT_DATA
        // The breakpoint is a data breakpoint. 
        BPT_DATA = 2,
        // BPT_SPECIAL
        // The breakpoint is a special type of multi-address breakpoint. 
        BPT_SPECIAL = 3,
    }
    
    [Serializable]
    public sealed class BreakpointInfo
    {
        /// <summary>
        /// Kind of breakpoint, which decides which of the following fields are meaningful.
        /// </summary>
        public enum BreakpointType
        {
            None	= 0,
            CodeFileLine	= 1,	// file + line
            CodeAddress		= 2,	// address
            Condition		= 3,	// condition
        }

        /// <summary>
        /// Selects which fields identify the breakpoint: FileName and LineNo, Address, or
        /// Condition.
        /// </summary>
        public BreakpointType		Type;
        public int					Address;		// 带起始地址
        public string				FileName;		// file and lineno
        public int					LineNo;
        public string				Condition;
      
        public BreakpointInfo() { ; }

        // file+lineno
        public BreakpointInfo(
            BreakpointType	iType, 
            int				iAddress, 
            string			iFileName, 
            int				iLineNo, 
            string			iCondition
            )
        {
            Type		= iType;
            Address		= iAddress;
            FileName	= iFileName;
            LineNo		= iLineNo;
            Condition	= iCondition;
        }

        /// <summary>
        /// breakpoint type of visual studio
        /// </summary>
        /// <returns></returns>
        public enum_BP_TYPE VsType()
        {
            // CodeFileLine and CodeAddress map to BPT_CODE, Condition maps to BPT_DATA, and None
            // or any other value maps to BPT_NONE.
            switch (Type)
            {
                case BreakpointType.CodeFileLine:
                case BreakpointType.CodeAddress:
                    return enum_BP_TYPE.BPT_CODE;                    
                case BreakpointType.Condition:
                    return enum_BP_TYPE.BPT_DATA;
                default:
                    return enum_BP_TYPE.BPT_NONE;                                        
            }            
        }

        /// <summary>
        /// Overrides object.Equals, so collections compare breakpoints by these fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Throws InvalidCastException when obj is not a BreakpointInfo, and
            // NullReferenceException when obj is null.
            BreakpointInfo into = (BreakpointInfo)obj;
            // Only file/line and address breakpoints ever compare equal; two Condition or None
            // breakpoints are never equal, even to themselves.
            if (
                into.Type == BreakpointType.CodeFileLine 
                && Type == BreakpointType.CodeFileLine 
                && into.FileName == FileName
                && into.LineNo == LineNo
                ||
                into.Type == BreakpointType.CodeAddress
                && Type == BreakpointType.CodeAddress
                && into.Address == Address
                )
                return true;
            else
                return false;
       }

        public override int GetHashCode()
        {
            switch (Type)
            {
                case BreakpointType.CodeFileLine:
                    return (FileName == null ? 0 : FileName.GetHashCode()) ^ LineNo;
                case BreakpointType.CodeAddress:
                    return Address;
                default:
                    return (int)Type;
            }
        }
    }
}
