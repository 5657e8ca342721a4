/*
 * Declares plain data types for configuration. PSW and ConfigItem are value structs of strings and
 * lists. The serializable peripheral model has a Peripheral that owns an address block, an
 * interrupt and registers, and each register owns bit fields with enumerated values.
 * Peripheral.Clone produces a copy that shares no mutable nested object with its source, so
 * editing the copy leaves the original intact.
 */
using System;
using System.Collections.Generic;

namespace Configuration
{
    /// <summary>
    /// Being a struct, copies share the bits list reference, so adding to bits through one copy is
    /// visible through the other.
    /// </summary>
    public struct PSW
    {
        public string addr;
        public string stack;
        public List<string[]> bits;
        public string underflow;

        public PSW(string addr, string stack, List<string[]> bits, string underflow)
        {
            this.addr = addr;
            this.stack = stack;
            this.bits = bits;
            this.underflow = underflow;
        }
    }

    /// <summary>
    /// Every value is held as text, including numeric ones such as byte_index, offset and
    /// value_len; nothing here parses them.
    /// </summary>
    public struct ConfigItem
    {
        public string box_name;             //文件中GroupBox的名称
        public string control_type;         //Item控件的类型

        public string byte_value;           //字节的数量
        public string config_name;          //Item的名称

        public string item_type;            //System_Config/User_Config区分

        public string default_value;        //Item的默认值
        public string byte_index;           //Item所在的字节数
        public string offset;               //Item在字里占的位数
        public string value_len;            //Item占字里的长度

        public string value_list;           //可选项的值（0x1,0x2...）组合成的字符串
        public string text_list;            //Item的各个可选项
        public string value_min;            //Item可选的值的范围的下限
        public string value_max;            //Item可选的值的范围的上限
        public string note;                 //Item的注释

        /// <summary>
        /// Argument order differs from field order: offset and value_len follow default_value, and
        /// byte_index comes last, so positional calls must follow this signature.
        /// </summary>
        public ConfigItem(string box_name, string control_type, string byte_value, string config_name, string item_type, string default_value, string offset, string value_len, string value_list, string text_list, string value_min, string value_max, string note, string byte_index)
        {
            this.box_name = box_name;
            this.control_type = control_type;
            this.byte_value = byte_value;
            this.config_name = config_name;
            this.item_type = item_type;
            this.default_value = default_value;
            this.offset = offset;
            this.value_len = value_len;
            this.byte_index = byte_index;
            this.value_list = value_list;
            this.text_list = text_list;
            this.value_min = value_min;
            this.value_max = value_max;
            this.note = note;
        }
    }


    [Serializable]
    public class Peripheral : ICloneable
    {
        public string Name;
        public string Description;
        public UInt32 BaseAddr;
        public int Size;
        public byte Access;

        public string GroupName;
        public AddressBlock AddrBlock;
        public Interrupt Interrupt;
        public List<Register> Registers;

        /// <summary>
        /// MemberwiseClone copies names, numbers and access flags; the three reference members are
        /// then replaced with fresh objects so the clone can be edited without touching this
        /// instance. A null member stays null in the clone.
        /// </summary>
        public object Clone()
        {
            Peripheral clone = (Peripheral)MemberwiseClone();
            if (AddrBlock != null)
            {
                clone.AddrBlock = new AddressBlock();
                clone.AddrBlock.Offset = AddrBlock.Offset;
                clone.AddrBlock.Size = AddrBlock.Size;
                clone.AddrBlock.Usage = AddrBlock.Usage;
            }
            if (Interrupt != null)
            {
                clone.Interrupt = new Interrupt();
                clone.Interrupt.Name = Interrupt.Name;
                clone.Interrupt.Value = Interrupt.Value;
            }
            if (Registers != null)
            {
                clone.Registers = new List<Register>();
                foreach (Register reg in Registers)
                {
                    clone.Registers.Add(CloneRegister(reg));
                }
            }
            return clone;
        }

        /// <summary>
        /// Null entries in a register list come back as null, so the cloned list keeps the same
        /// length and order.
        /// </summary>
        private static Register CloneRegister(Register source)
        {
            if (source == null)
                return null;

            Register reg = new Register();
            reg.Name = source.Name;
            reg.Description = source.Description;
            reg.Offset = source.Offset;
            reg.Size = source.Size;
            reg.Access = source.Access;
            reg.ResetValue = source.ResetValue;
            reg.ResetMask = source.ResetMask;
            if (source.Fields != null)
            {
                reg.Fields = new List<RegisterField>();
                foreach (RegisterField field in source.Fields)
                {
                    reg.Fields.Add(CloneField(field));
                }
            }
            return reg;
        }

        /// <summary>
        /// Copies a field and each of its enumerated values into new objects; null values stay null
        /// at their positions in the list.
        /// </summary>
        private static RegisterField CloneField(RegisterField source)
        {
            if (source == null)
                return null;

            RegisterField field = new RegisterField();
            field.Name = source.Name;
            field.Description = source.Description;
            field.Offset = source.Offset;
            field.Length = source.Length;
            field.Access = source.Access;
            if (source.EnumValues != null)
            {
                field.EnumValues = new List<EnumeratedValue>();
                foreach (EnumeratedValue value in source.EnumValues)
                {
                    if (value == null)
                    {
                        field.EnumValues.Add(null);
                        continue;
                    }
                    EnumeratedValue copy = new EnumeratedValue();
                    copy.Name = value.Name;
                    copy.Description = value.Description;
                    copy.Value = value.Value;
                    field.EnumValues.Add(copy);
                }
            }
            return field;
        }
    }

    [Serializable]
    public class AddressBlock
    {
        public int Offset;
        public int Size;
        public string Usage;
    }

    [Serializable]
    public class Interrupt
    {
        public string Name;
        public int Value;
    }

    [Serializable]
    public class Register
    {
        public string Name;
        public string Description;
        public int Offset;      
        public int Size;
        public byte Access;
        public int ResetValue;
        public int ResetMask;

        public List<RegisterField> Fields;
    }

    [Serializable]
    public class RegisterField
    {
        public string Name;
        public string Description;
        public int Offset;
        public int Length;
        public byte Access;
        public List<EnumeratedValue> EnumValues;
    }

    [Serializable]
    public class EnumeratedValue
    {
        public string Name;
        public string Description;
        public int Value;
    }
}
