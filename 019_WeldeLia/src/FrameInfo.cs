/*
 * Serializable record of one call-stack frame (name, depth, source file and line, address and
 * language) with value equality over all six fields.
 */
using System;


namespace WeldeLia
{
    [Serializable]
    public sealed class FrameInfo
    {
        public string	Name;
        public int		Deep;

        public string	FileName;
        public int		LineNo;

        public int		Address;

        public string Language;

        public FrameInfo()
        {
            ;
        }

        public FrameInfo(
            string		iName,
            int			iDeep,
            string		iFileName,
            int			iLineNo,
            int			iAddress,
            string      iLanguage
            )
        {
            Name		= iName;
            Deep		= iDeep;
            FileName	= iFileName;
            LineNo		= iLineNo;
            Address		= iAddress;
            Language    = iLanguage;
        }

        /// <summary>
        /// Two frames are equal only when every field matches; strings compare by value through the
        /// string == operator, so a null field matches only another null.
        /// </summary>
        public override bool Equals(object obj)
        {
            FrameInfo other = (FrameInfo)obj;

            if (Name == other.Name &&
                Deep == other.Deep && 
                FileName == other.FileName && 
                LineNo == other.LineNo && 
                Address == other.Address &&
                Language == other.Language)
                return true;

            return false;
        }
     }
}
