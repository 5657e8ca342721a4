using System;


namespace WeldeLia
{
    [Serializable]
    public sealed class DisassemblyInfo
    {
        public int		Address;
        public int		AddressOffset;
        public int		ByteOffset;
        public string	FileName;
        public int		LineNo;
        public byte[]	OpcodeByte;
        public string	Opcode;
        public string	Operands;
        public string	Symbol;

        public bool		HasSource = true;     
        public DisassemblyInfo()
        {
            ;
        }

        public DisassemblyInfo(
            int		iAddress,
            int		iAddressOffset,
            int		iByteOffset,
            string	iFileName,
            int		iLineNo,
            byte[]	iOpcodeByte,
            string	iOpcode,
            string	iOperands,
            string iSymbol
            )
        {
            Address			= iAddress;
            AddressOffset	= iAddressOffset;
            ByteOffset		= iByteOffset;
            FileName		= iFileName;
            LineNo			= iLineNo;
            OpcodeByte		= iOpcodeByte;
            Opcode			= iOpcode;
            Operands		= iOperands;
            Symbol          = iSymbol;
        }

        public string Print()
        {
            string formation = "address[0X{0}] offset[{1}] filename[{2}] lineno[{3}] opcodebyte[{4}] opcode[{5}] operands[{6}] symbol[{7}]";
            return  String.Format(formation, 
                Convert.ToString(this.Address, 16), this.AddressOffset, this.FileName, this.LineNo,
                BitConverter.ToString(OpcodeByte), this.Opcode, this.Operands, this.Symbol
                );
        }
    }
}
