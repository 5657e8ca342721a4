/*
 * Serializable description of one debugger symbol: short and full names, type, value as text, hex
 * and bytes, access, and child symbols, so structured values form a tree through Children.
 */
using System;


namespace WeldeLia
{
    [Serializable]
    public sealed class SymbolInfo
    {
        // [in] 最底层的符号名
        public string		Name;
        // 全名 = 根名 + [成员] + 最底层的符号名
        public string		FullName;
        // 类型
        public string		Type;
        // 扩展类型
        public string RealType;
        // 字符串值
        public string		Value;
        // 二进制值
        public byte[]		ByteValue;
        // 16进制值
        public string		HexValue;
        // 属性
        public string		Access;
        // 子节点
        public SymbolInfo[]	Children;


        public SymbolInfo()
        {
            ;
        }

        /// <summary>
        /// RealType and Access are not parameters here, so they stay null unless set afterwards.
        /// </summary>
        public SymbolInfo(
            string			iName, 
            string			iFullName,
            string			iType,
            string			iValue,
            string          iHexValue,
            byte[]			iByteValue,
            SymbolInfo[]	iChildren
            )
        {
            Name		= iName;
            FullName	= iFullName;
            Type		= iType;
            Value		= iValue;
            ByteValue	= iByteValue;
            Children	= iChildren;
            HexValue    = iHexValue;
        }
    }
}
