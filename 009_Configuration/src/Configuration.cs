/*
 * Plain data holders for a configuration tool. ConfigItem and Parameter keep every setting as a
 * string, and IAP pairs a name with unsigned 32-bit values. Peripheral, AddressBlock, Interrupt,
 * Register, RegisterField and EnumeratedValue form a tree: a peripheral owns one address block,
 * one interrupt and a list of registers, each register owns fields, and each field owns enumerated
 * values. Only Peripheral has behaviour: Clone builds a deep copy of the whole tree, so the copy
 * can be edited without touching the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Configuration
{
    /// <summary>
    /// Every member is a string, even the ones that look numeric such as offset, value_len,
    /// value_min and value_max. The struct checks nothing, so any code that reads them must parse
    /// and validate them itself.
    /// </summary>
    public struct ConfigItem
    {
        public string box_name;

        public string control_type;

        public string byte_value;
        public string config_name;
        public string item_type;
        public string default_value;
        public string byte_index;

        public string offset;
        public string value_len;
        public string value_list;

        public string text_list;
        public string value_min;
        public string value_max;
        public string note;

        /// <summary>
        /// Parameter order differs from field order: byte_index comes last, after note, so
        /// positional callers must follow this signature rather than the field layout. Because this
        /// is a struct, creating it without this constructor leaves every field null.
        /// </summary>
        public ConfigItem(string box_name,string control_type,string byte_value,string config_name,string item_type,string default_value,string offset,
                          string value_len,string value_list,string text_list,string value_min,string value_max,string note,string byte_index)
        {
            this.box_name       = box_name;
            this.control_type   = control_type;
            this.byte_value     = byte_value;
            this.config_name    = config_name;
            this.item_type      = item_type;
            this.default_value  = default_value;
            this.offset         = offset;
            this.value_len      = value_len;
            this.byte_index     = byte_index;
            this.value_list     = value_list;
            this.text_list      = text_list;
            this.value_min      = value_min;
            this.value_max      = value_max;
            this.note           = note;
        }
    }

    // Struct used when reading the SVD file
    [Serializable]
    public class Peripheral : ICloneable
    {
        public string               Name;
        public string               Description;
        public UInt32               BaseAddr;
        public Int32                Size;
        public Byte                 Access;
        public string               GroupName;
        public AddressBlock         AddrBlock;
        public Interrupt            Interrupt;
        public List<Register>       Registers;


        /// <summary>
        /// MemberwiseClone copies the scalar fields and shares the string references, which is
        /// harmless because strings are immutable. Each child object is then replaced with a new
        /// instance, so changing the copy's AddrBlock, Interrupt or Registers leaves the original
        /// unchanged. A child that is null stays null, because the shallow copy already carried the
        /// null over.
        /// </summary>
        public object Clone()
            {
                Peripheral copy = (Peripheral)MemberwiseClone();
                if (AddrBlock != null)
                    copy.AddrBlock = new AddressBlock { Offset = AddrBlock.Offset, Size = AddrBlock.Size, Usage = AddrBlock.Usage };
                if (Interrupt != null)
                    copy.Interrupt = new Interrupt { Name = Interrupt.Name, Value = Interrupt.Value };
                if (Registers != null)
                    copy.Registers = Registers.Select(r => CloneRegister(r)).ToList();
                return copy;
            }

        /// <summary>
        /// Each member is copied by hand, so any field later added to Register must also be added
        /// here, or the clone will hold that type's default value for it.
        /// </summary>
        private static Register CloneRegister(Register source)
            {
                if (source == null)
                    return null;
                Register copy = new Register
                {
                    Name = source.Name,
                    Description = source.Description,
                    Offset = source.Offset,
                    Size = source.Size,
                    Access = source.Access,
                    ResetValue = source.ResetValue,
                    ResetMask = source.ResetMask
                };
                if (source.Fields != null)
                    copy.Fields = source.Fields.Select(f => CloneField(f)).ToList();
                return copy;
            }

        /// <summary>
        /// Follows the same pattern as CloneRegister: scalar members are listed explicitly, and the
        /// EnumValues list is rebuilt with a new EnumeratedValue for each entry, keeping null
        /// entries as null.
        /// </summary>
        private static RegisterField CloneField(RegisterField source)
            {
                if (source == null)
                    return null;
                RegisterField copy = new RegisterField
                {
                    Name = source.Name,
                    Description = source.Description,
                    Offset = source.Offset,
                    Length = source.Length,
                    Access = source.Access
                };
                if (source.EnumValues != null)
                    copy.EnumValues = source.EnumValues
                        .Select(e => e == null ? null : new EnumeratedValue { Name = e.Name, Description = e.Description, Value = e.Value })
                        .ToList();
                return copy;
            }
    }

    /// <summary>
    /// The Serializable attribute allows runtime serialization of the tree. Clone does not rely on
    /// it and copies every member explicitly.
    /// </summary>
    [Serializable]
    public class AddressBlock
    {
        public Int32    Offset;
        public Int32    Size;
        public String   Usage;
    }

    [Serializable]
    public class Interrupt
    {
        public string   Name;
        public Int32    Value;
    }

    [Serializable]
    public class Register
    {
        public string               Name;
        public string               Description;
        public Int32                Offset;
        public Int32                Size;
        public Byte                 Access;
        public Int32                ResetValue;
        public Int32                ResetMask;
        public List<RegisterField>  Fields;
    }

    [Serializable]
    public class RegisterField
    {
        public string                   Name;
        public string                   Description;
        public Int32                    Offset;
        public Int32                    Length;
        public Byte                     Access;
        public List<EnumeratedValue>    EnumValues;
    }

    [Serializable]
    public class EnumeratedValue
    {
        public string   Name;
        public string   Description;
        public Int32    Value;
    }


    /// <summary>
    /// Apart from name, every member is UInt32. Because this is a struct, assigning it copies all
    /// ten values rather than sharing a reference.
    /// </summary>
    public struct IAP
    {
        public  string name;
        public UInt32 init;
        public UInt32 erase;
        public  UInt32 erase_selector ;
        public UInt32 program_page;
        public UInt32 uninit;
        public UInt32 verify;
        public UInt32 size;
        public UInt32 page;
        public UInt32 soft_break;
    }


    /// <summary>
    /// Like ConfigItem, this struct holds every value as a string, including ishow and value_type,
    /// so any conversion is left to the code that reads it.
    /// </summary>
    public struct Parameter
    {
        public string para_name;
        public string default_value;
        public string control_type;
        public string value_type;
        public string category;
        public string para;
        public string text_list;
        public string text;
        public string other;
        public string ishow;
        public string note;
    }

}
