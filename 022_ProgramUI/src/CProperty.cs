/*
 * Exposes a list of named values built at runtime to the System.ComponentModel type-description
 * system, so each entry looks like a property of a single object. PropertyCollection stores
 * CustomProperty items. When asked for its properties with an attribute filter, it wraps each item
 * in a CustomPropertyDescriptor, and reads and writes through those descriptors go straight to the
 * wrapped CustomProperty. The other descriptor queries are handed back to TypeDescriptor for the
 * collection class itself.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
namespace ProgramUI
{
    public class PropertyCollection : CollectionBase, ICustomTypeDescriptor
    {
        public void Add(CustomProperty Value)
        {
            List.Add(Value);
        }
        /// <summary>
        /// Removes only the first item whose Name is equal to the given name, using ordinal string
        /// equality. If no item matches, nothing changes.
        /// </summary>
        public void Remove(string Name)
        {
            foreach (CustomProperty Item in List)
            {
                if (Item.Name == Name)
                {
                    List.Remove(Item);
                    // Returning right after the removal ends the foreach before it moves on over
                    // the changed list, which would otherwise throw InvalidOperationException.
                    return;
                }
            }
        }
        /// <summary>
        /// Casts the stored object back to CustomProperty. An index outside 0..Count-1 throws
        /// ArgumentOutOfRangeException from the underlying list.
        /// </summary>
        public CustomProperty this[int index]
        {
            get
            {
                return (CustomProperty)List[index];
            }
            set
            {
                List[index] = value;
            }
        }

        #region Implementation of ICustomTypeDescriptor

        /// <summary>
        /// These pass-through members call TypeDescriptor with noCustomTypeDesc set to true. That
        /// makes it describe the class by reflection instead of calling back into this
        /// ICustomTypeDescriptor and looping.
        /// </summary>
        public String GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public String GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        /// <summary>
        /// Builds one descriptor per item in list order, so entry i of the result matches this[i].
        /// The attributes become each descriptor's own attributes and are not used to filter, so
        /// every item is returned whatever filter is passed.
        /// </summary>
        public PropertyDescriptorCollection
               GetProperties(Attribute[] attributes)
        {
            // Create a collection object to hold property descriptors
            PropertyDescriptor[] _properties = new
                     PropertyDescriptor[Count];

            // Iterate the list of contents
            for (int i = 0; i < Count; i++)
            {
                // Create a property descriptor for each object and add to the property desriptor collection.
                CustomProperty p = this[i];
                // The descriptor keeps the same CustomProperty reference, so a value set through
                // it changes the item held in this collection.
                _properties[i] = new CustomPropertyDescriptor(ref p, attributes);
            }

            // return the property descriptor collection
            return new PropertyDescriptorCollection(_properties);
        }

        /// <summary>
        /// Unlike the overload above, this returns the reflected public properties of the
        /// collection class itself, not one per item.
        /// </summary>
        public PropertyDescriptorCollection GetProperties()
        {
            return TypeDescriptor.GetProperties(this, true);
        }

        public Object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this; // return this instance of the class
        }
        #endregion
    }
    /// <summary>
    /// Holds one entry's name, value and metadata. Name and Visible are fixed by the constructor,
    /// and the other values can be changed later.
    /// </summary>
    public class CustomProperty
    {
        private string sName = string.Empty;
        private bool bVisible = true;
        private bool bReadOnly;
        private object objValue;
        private string sCategory = string.Empty;
        /// <summary>
        /// Starts as an empty array rather than null, so Range can be read before anything sets it.
        /// </summary>
        private string[] lRange = new string[0];
        private Type tComponet;
        private TypeConverter tConverter;
        public CustomProperty(string sName, object value, bool bReadOnly, bool bVisible, string sCategory, Type tComponet, TypeConverter tConverter)
        {
            this.sName = sName;
            this.objValue = value;
            this.bReadOnly = bReadOnly;
            this.bVisible = bVisible;
            this.sCategory = sCategory;
            this.tComponet = tComponet;
            this.tConverter = tConverter;
        }
        public string[] Range
        {
            get { return lRange; }
            set { lRange = value; }
        }
        public bool ReadOnly
        {
            get { return bReadOnly; }
            set { bReadOnly = value; }
        }
        public string Name
        {
            get { return sName; }
        }
        public bool Visible
        {
            get { return bVisible; }
        }
        public object Value
        {
            get { return objValue; }
            set { objValue = value; }
        }
        public string Category
        {
            get { return sCategory; }
            set { sCategory = value; }
        }
        public Type ComponentType
        {
            get { return tComponet; }
            set { tComponet = value; }
        }
        public TypeConverter Converter
        {
            get { return tConverter; }
            set { tConverter = value; }
        }
    }
    /// <summary>
    /// Adapts a CustomProperty to PropertyDescriptor. The wrapped property supplies value,
    /// category, type and read-only flag, and the component argument is ignored.
    /// </summary>
    public class CustomPropertyDescriptor : PropertyDescriptor
    {
        public CustomProperty m_Property;
        public CustomPropertyDescriptor(ref CustomProperty myProperty, Attribute[] attrs)
            : base(myProperty.Name, attrs)
        {
            m_Property = myProperty;
        }
        /// <summary>
        /// Reset is not supported. CanResetValue is false, ResetValue does nothing, and
        /// ShouldSerializeValue returning false marks the value as never needing to be persisted.
        /// </summary>
        public override bool CanResetValue(object component)
        {
            return false;
        }
        public override Type ComponentType
        {
            get { return m_Property.ComponentType; }
        }
        public override object GetValue(object component)
        {
            return m_Property.Value;
        }
        /// <summary>
        /// Description and DisplayName both return Name, so the label and the help text are the
        /// same string.
        /// </summary>
        public override string Description
        {
            get { return m_Property.Name; }
        }
        public override string Category
        {
            get { return m_Property.Category; }
        }
        public override string DisplayName
        {
            get { return m_Property.Name; }
        }
        public override TypeConverter Converter
        {
            get { return m_Property.Converter; }
        }
        public override bool IsReadOnly
        {
            get { return m_Property.ReadOnly; }
        }
        public override void ResetValue(object component)
        {
            return;
        }
        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
        public override void SetValue(object component, object value)
        {
            m_Property.Value = value;
        }
        /// <summary>
        /// PropertyType and ComponentType both come from CustomProperty.ComponentType, so that
        /// field is what consumers of this descriptor take as the type of Value.
        /// </summary>
        public override Type PropertyType
        {
            get { return m_Property.ComponentType; }
        }
    }
}
