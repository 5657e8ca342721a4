/*
 * The compile options live as CustomProperty items in CollectionBase's inner list. The grid asks
 * the collection for its properties through ICustomTypeDescriptor, and GetProperties wraps each
 * shown item in a CustomPropertyDescriptor. The other descriptor members pass through to
 * TypeDescriptor. CustomProperty carries an option's value, its display data and its option data.
 * PropertyConverter turns a fixed text array into a drop-down that accepts only those texts.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// The compile options shown in the compile page's property grid. Through ICustomTypeDescriptor
    /// each CustomProperty is one grid row (a CustomPropertyDescriptor); Page is the page that owns
    /// them.
    /// </summary>
    public class PropertyCollection : CollectionBase, ICustomTypeDescriptor
    {
        public CompilePropertyPage Page;

        /// <summary>
        /// Items go in through List, so CollectionBase's insert hooks run; the order of Add calls
        /// is the order of the grid rows.
        /// </summary>
        public void Add(CustomProperty value)
        {
            List.Add(value);
        }

        /// <summary>
        /// The setter replaces an item in place, so it keeps its position and its row.
        /// </summary>
        public CustomProperty this[int index]
        {
            get { return (CustomProperty)List[index]; }
            set { List[index] = value; }
        }

        #region ICustomTypeDescriptor
        public string GetClassName()
        {
            // Passing true tells TypeDescriptor not to call back into this ICustomTypeDescriptor,
            // which would otherwise recurse into these same methods without end.
            return TypeDescriptor.GetClassName(this, true);
        }

        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public string GetComponentName()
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
        /// One descriptor per visible option (ishow "0" hides an option), in list order.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            List<PropertyDescriptor> descriptors = new List<PropertyDescriptor>();
            for (int i = 0; i < Count; i++)
            {
                CustomProperty p = this[i];
                // An item is skipped if Visible is false or IShow is exactly "0"; a null or "1"
                // IShow still shows. For example, A (shown), B (IShow "0") and C (Visible false)
                // yield one row, A.
                if (!p.Visible || p.IShow == "0")
                    continue;
                // CustomProperty is a class, so p is the very item stored in the list, and the
                // descriptor is handed that stored object rather than a copy.
                descriptors.Add(new CustomPropertyDescriptor(ref p, attributes));
            }
            // An empty or fully hidden collection gives an empty descriptor collection and so an
            // empty grid.
            return new PropertyDescriptorCollection(descriptors.ToArray());
        }

        public PropertyDescriptorCollection GetProperties()
        {
            // An empty attribute array means no filtering by attributes.
            return GetProperties(new Attribute[0]);
        }

        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            // Every descriptor reports the collection itself as its owner, whichever
            // CustomProperty it stands for.
            return this;
        }
        #endregion
    }

    /// <summary>
    /// One compile option: its project property name and value, how it is shown (display name,
    /// category, description, converter or editor) and the option data of the compile option list
    /// (control type, value type, parameter text, extra text, show flag), plus the bounds the
    /// memory options are checked against.
    /// </summary>
    public class CustomProperty
    {
        private string name;
        private object value;
        private bool readOnly;
        private bool visible;
        private string category;
        private Type componentType;
        private TypeConverter converter;

        public CustomProperty(string name, object value, bool readOnly, bool visible, string category, Type componentType, TypeConverter converter)
        {
            this.name = name;
            this.value = value;
            this.readOnly = readOnly;
            this.visible = visible;
            this.category = category;
            this.componentType = componentType;
            this.converter = converter;
            // DisplayName starts out as the property name until the caller sets a friendlier one.
            DisplayName = name;
        }

        public string Name { get { return name; } }
        public object Value { get { return value; } set { this.value = value; } }
        public bool ReadOnly { get { return readOnly; } set { readOnly = value; } }
        /// <summary>
        /// Visible has no setter, so an item built hidden stays out of the grid. IShow can still be
        /// changed later.
        /// </summary>
        public bool Visible { get { return visible; } }
        public string Category { get { return category; } set { category = value; } }
        public Type ComponentType { get { return componentType; } set { componentType = value; } }
        public TypeConverter Converter { get { return converter; } set { converter = value; } }

        public string DisplayName { get; set; }
        public string Description { get; set; }
        public Type PropertyType { get; set; }
        public object Editor { get; set; }
        public string[] TextList { get; set; }
        public string ControlType { get; set; }
        public string ParaType { get; set; }
        public string Para { get; set; }
        public string Ext { get; set; }
        public string IShow { get; set; }
        public string DefaultValue { get; set; }
        public string Max { get; set; }
        public CompilePropertyPage PropertPage { get; set; }
        public EVMERIAProjectNode Project { get; set; }
    }

    /// <summary>
    /// A drop-down of fixed texts (the option's text list) for a property grid row.
    /// </summary>
    public class PropertyConverter : StringConverter
    {
        private string[] values;

        public PropertyConverter(string[] values)
        {
            this.values = values;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            // Returning true makes the grid show the texts as a drop-down.
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // With an exclusive list, the grid offers only these texts and no free-typed value.
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(values);
        }
    }
}
