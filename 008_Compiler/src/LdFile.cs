/*
 * Change-notifying data model whose root LDFile groups arrays of FlashMemory, RamMemory, Section
 * and MemoryAllocation objects with string settings. Every property setter stores its value and
 * then raises PropertyChanged with the property's exact name, so bound views refresh on
 * assignment. Section also raises LocalProjectIsDirty after each change. MemoryAllocation chains
 * its properties: FileName refills AllocationTypeObservable from the Contents keys, AllocationType
 * picks the matching option list, and SelectedSection copies the section's Name into RuntimeClass.
 * Only the four element classes are marked Serializable, and each keeps its event delegates out of
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Compiler
{
    /// <summary>
    /// Enclosing scope only: it declares no members of its own besides the nested model types.
    /// </summary>
    public class LdFile
    {
        /// <summary>
        /// Root of the model, holding whole-file settings and the element arrays; unlike the
        /// element types it carries no Serializable attribute.
        /// </summary>
        public class LDFile: INotifyPropertyChanged
        {
            private string _name;
            public string Name {
                get { return _name; }
                set { _name = value; OnPropertyChanged("Name"); }
            }

            private string _type;
            public string Type {
                get { return _type; }
                set { _type = value; OnPropertyChanged("Type"); }
            }

            /// <summary>
            /// The array properties notify only when a new array is assigned; replacing or editing
            /// an element inside an existing array raises nothing from LDFile.
            /// </summary>
            private LdFile.FlashMemory[] _flashMemories;
            public LdFile.FlashMemory[] FlashMemories {
                get { return _flashMemories; }
                set { _flashMemories = value; OnPropertyChanged("FlashMemories"); }
            }

            private LdFile.RamMemory[] _ramMemories;
            public LdFile.RamMemory[] RamMemories {
                get { return _ramMemories; }
                set { _ramMemories = value; OnPropertyChanged("RamMemories"); }
            }

            private LdFile.Section[] _sections;
            public LdFile.Section[] Sections {
                get { return _sections; }
                set { _sections = value; OnPropertyChanged("Sections"); }
            }

            private LdFile.MemoryAllocation[] _memoryAllocations;
            public LdFile.MemoryAllocation[] MemoryAllocations {
                get { return _memoryAllocations; }
                set { _memoryAllocations = value; OnPropertyChanged("MemoryAllocations"); }
            }

            private string _filePath;   
            public string FilePath {
                get { return _filePath; }
                set { _filePath = value; OnPropertyChanged("FilePath"); }
            }

            private string _fileFormat;
            public string FileFormat
            {
                get { return _fileFormat; }
                set { _fileFormat = value; OnPropertyChanged("FileFormat"); }
            }

            private string _describe;
            public string Describe {
                get { return _describe; }
                set { _describe = value; OnPropertyChanged("Describe"); }
            }
            private string _entry;
            public string Entry {
                get { return _entry; }
                set { _entry = value; OnPropertyChanged("Entry"); }
            }

            private string _ramend;
            public string Ramend {
                get { return _ramend; }
                set { _ramend = value; OnPropertyChanged("Ramend"); }
            }

            private string _heapend;
            public string Heapend {
                get { return _heapend; }
                set { _heapend = value; OnPropertyChanged("Heapend"); }
            }


            #region INotifyPropertyChanged Members

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// The handler is copied to a local first, so a subscriber removed between the null
            /// check and the call cannot cause a null invocation.
            /// </summary>
            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChangedEventHandler propertyChanged = PropertyChanged;
                if (propertyChanged != null)
                {
                    propertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            #endregion
        }

        /// <summary>
        /// Serializable element; its event is excluded below, so serializing it never pulls
        /// subscribers such as views into the stream.
        /// </summary>
        [Serializable()]
        public class FlashMemory: INotifyPropertyChanged
        {
            private string _flashName;
            /// <summary>
            /// Property names here are lowercase, and the notification strings match them exactly;
            /// bindings must use the same spelling, e.g. "flashName".
            /// </summary>
            public string flashName
            {
                get { return _flashName; }
                set { _flashName = value; OnPropertyChanged("flashName"); }
            }

            private string _permissions;
            public string Permissions
            {
                get { return _permissions; }
                set { _permissions = value; OnPropertyChanged("Permissions"); }
            }

            /// <summary>
            /// The address is kept as text and is not parsed or checked here, while the size beside
            /// it is an int.
            /// </summary>
            private string _flashAddr;
           
            public string flashAddr
            {
                get { return _flashAddr; }
                set { _flashAddr = value; OnPropertyChanged("flashAddr"); }
            }

            private int _flashSize;            
            public int flashSize
            {
                get { return _flashSize; }
                set { _flashSize = value; OnPropertyChanged("flashSize"); }
            }

            #region INotifyPropertyChanged
            /// <summary>
            /// field: targets the event's backing delegate field, which is what the serializer
            /// would otherwise try to write.
            /// </summary>
            [field: NonSerializedAttribute()]
            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChangedEventHandler propertyChanged = PropertyChanged;
                if (propertyChanged != null)
                {
                    propertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            #endregion
                         
        }

        [Serializable()]
        public class RamMemory : INotifyPropertyChanged
        {
            private string _ramName;
            public string ramName
            {
                get { return _ramName; }
                set { _ramName = value; OnPropertyChanged("ramName"); }
            }

            private string _permissions;
            public string Permissions
            {
                get { return _permissions; }
                set { _permissions = value; OnPropertyChanged("Permissions"); }
            }

            private string _ramAddr;

            public string ramAddr
            {
                get { return _ramAddr; }
                set { _ramAddr = value; OnPropertyChanged("ramAddr"); }
            }

            private int _ramSize;
            public int ramSize
            {
                get { return _ramSize; }
                set { _ramSize = value; OnPropertyChanged("ramSize"); }
            }

            #region INotifyPropertyChanged
            [field: NonSerializedAttribute()]
            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChangedEventHandler propertyChanged = PropertyChanged;
                if (propertyChanged != null)
                {
                    propertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            #endregion
        }

        [Serializable()]
        public class Section : INotifyPropertyChanged
        {
            /// <summary>
            /// Raised after every property change of this section, following PropertyChanged, and,
            /// like it, left out of serialization.
            /// </summary>
            [field: NonSerializedAttribute()]
            public event Action LocalProjectIsDirty;

            /// <summary>
            /// Memory goes through its setter, so OnPropertyChanged runs, but no handlers can be
            /// attached yet during construction, so no event fires.
            /// </summary>
            public Section()
            {
                this.Memory = "RAM1";
            }

            private string _name;
            public string Name
            {
                get { return _name; }
                set { _name = value; OnPropertyChanged("Name"); }
            }

            private string _segment;
            public string Segment
            {
                get { return _segment; }
                set { _segment = value; OnPropertyChanged("Segment"); }
            }

            private string _memory;
            public string Memory
            {
                get { return _memory; }
                set { _memory = value; OnPropertyChanged("Memory"); }
            }

            #region INotifyPropertyChanged

            [field: NonSerializedAttribute()]
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Two notifications in fixed order: bound views hear PropertyChanged first, then
            /// LocalProjectIsDirty subscribers learn that the section was modified.
            /// </summary>
            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChangedEventHandler propertyChanged = PropertyChanged;
                if (propertyChanged != null)
                {
                    propertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
                if(LocalProjectIsDirty != null)
                {
                    LocalProjectIsDirty();
                }
            }
            #endregion
        }

        /// <summary>
        /// Allocation row: a file is chosen, then an allocation type from that file's keys in
        /// Contents, then a content from that type's list, plus a target Section.
        /// </summary>
        [Serializable()]
        public class MemoryAllocation : INotifyPropertyChanged
        {
            /// <summary>
            /// These backing fields are public; writing them directly bypasses every setter, so no
            /// notification fires and the dependent updates (such as refilling
            /// AllocationTypeObservable or RuntimeClass) do not run.
            /// </summary>
            public List<string> _files;
            /// <summary>
            /// Lookup as file name, then allocation type, then list of content names, e.g. {"a.c":
            /// {"code": ["f1", "f2"]}}.
            /// </summary>
            public Dictionary<string, Dictionary<string, List<string>>> _contents;
            public List<string> _contentOptions;
            public Section _selectedSection;
            public ObservableCollection<string> _allocationTypeObservable;

            /// <summary>
            /// RuntimeClass is copied from the section's Name at assignment time only; renaming the
            /// section later does not update it, and null clears it.
            /// </summary>
            public Section SelectedSection
            {
                get { return _selectedSection; }
                set
                {
                    // The field is set before RuntimeClass so that handlers of the RuntimeClass
                    // notification already see the new section; RuntimeClass is announced before
                    // SelectedSection.
                    _selectedSection = value;
                    if (value != null)
                    {
                        RuntimeClass = value.Name;
                    }
                    else
                    {
                        RuntimeClass = null;
                    }
                    OnPropertyChanged("SelectedSection"); 
                }
            }

            public ObservableCollection<string> AllocationTypeObservable
            {
                get { return _allocationTypeObservable; }
                set { _allocationTypeObservable = value;   OnPropertyChanged("AllocationTypeObservable"); }
            }

            private string _fileName;
            public string FileName
            {
                get { return _fileName; }
                // The field is assigned before UpdateContentOptions so the refill reads the new
                // name; FileName must be non-null and AllocationTypeObservable and Contents must
                // be set first, since they are used as a Dictionary key and dereferenced there.
                set { _fileName = value; UpdateContentOptions(); OnPropertyChanged("FileName"); }
            }

            private string _contentName;
            public string ContentName
            {
                get { return _contentName; }
                set { _contentName = value; OnPropertyChanged("ContentName"); }
            }

            private string _allocationType;
            public string AllocationType
            {
                get { return _allocationType; }
                set
                {
                    // Stored first so the ContentOptions getter, re-read by bindings after the
                    // notification below, combines the new type with the current file.
                    _allocationType = value;

                    // Example: with Contents {"a.c": {"code": ["f1", "f2"]}}, FileName "a.c" and
                    // value "code", ContentOptions resolves to ["f1", "f2"]; a null value or one
                    // missing under the file gives an empty list.
                    if (value != null && Contents.ContainsKey(_fileName) && Contents[_fileName].ContainsKey(value))
                    {
                        ContentOptions = Contents[_fileName][value];                        
                    }
                    else
                    {
                        ContentOptions = new List<string>();
                    }
                    OnPropertyChanged("AllocationType");
                }
            }

            private string _runtimeClass;
            public string RuntimeClass
            {
                get { return _runtimeClass; }
                set { _runtimeClass = value; OnPropertyChanged("RuntimeClass"); }
            }

            /// <summary>
            /// The existing collection is cleared and refilled in place rather than replaced, so
            /// views bound to it get reset and add notifications without rebinding; with the
            /// example Contents, file "a.c" leaves it holding just "code". AllocationType is not
            /// reset here, so a type chosen for the previous file stays selected.
            /// </summary>
            public void UpdateContentOptions()
            {
                AllocationTypeObservable.Clear();

                // A file name absent from Contents leaves the collection empty.
                if (Contents.ContainsKey(_fileName))
                {
                    foreach (string item in Contents[_fileName].Keys)
                    {
                        AllocationTypeObservable.Add(item);
                    }
                }

            }

            

            public List<string> Files
            {
                get { return _files; }
                set { _files = value; OnPropertyChanged("Files"); }
            }

            public Dictionary<string, Dictionary<string, List<string>>> Contents
            {
                get { return _contents; }
                set { _contents = value; OnPropertyChanged("Contents"); }
            }

            public List<string> ContentOptions
            {
                get
                {
                    // The value is recomputed from Contents on each read; a null file name, null
                    // type or null Contents gives an empty list.
                    if (_fileName != null && _allocationType != null && Contents != null)
                    {
                        if (Contents.ContainsKey(_fileName) && Contents[_fileName].ContainsKey(_allocationType))
                        {
                            // The list stored in Contents is returned itself, so a caller that
                            // changes the returned list also changes Contents.
                            return Contents[_fileName][_allocationType];
                        }
                    }
                    // A fresh empty list is created on every miss, so changing it affects nothing.
                    return new List<string>();

                }
                set
                {
                    // Raising ContentOptions here is what makes bound views call the getter again
                    // after AllocationType changes.
                    _contentOptions = value;
                    OnPropertyChanged("ContentOptions");
                }
            }
            #region INotifyPropertyChanged
            [field: NonSerializedAttribute()]
            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChangedEventHandler propertyChanged = PropertyChanged;
                if (propertyChanged != null)
                {
                    propertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            #endregion
        }
    }
}
