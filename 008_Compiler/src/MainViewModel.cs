/*
 * Keeps the memory layout being edited: static observable collections of flash regions, RAM
 * regions, sections and memory allocations, shared by every instance. The add and delete methods
 * change these collections on the captured UI context and then raise ProjectIsDirty.
 * SaveStateToFile writes all four collections as one JSON object to a state file in the output
 * path, and LoadStateFromFile reads that object back into the same collections. The UI context
 * must be captured first, by reading UIContext on the UI thread, because the add and delete
 * methods use the cached field directly.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Threading;
using System.Collections.Specialized;
using System.IO;
using System.Diagnostics;
using static Compiler.LdFile;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace Compiler
{
    public partial class MainViewModel : INotifyPropertyChanged 
    {
        private static SynchronizationContext _uiContext;
        /// <summary>
        /// Captures SynchronizationContext.Current the first time it is read, so that first read
        /// must happen on the UI thread or it throws. Later reads, from any thread, return the
        /// cached context.
        /// </summary>
        public static SynchronizationContext UIContext
        {
            get
            {
                if (_uiContext == null)
                {
                    _uiContext = SynchronizationContext.Current;
                    if (_uiContext == null)
                        throw new InvalidOperationException("上下文未创建在UI线程上");
                }
                return _uiContext;
            }

        }
        public static bool IsUIContextSet
        {
            get { return _uiContext != null; }
        }

        /// <summary>
        /// Clears the cached context, so the next read of UIContext captures it again from the
        /// calling thread.
        /// </summary>
        public static void ResetUIContext()
        {
            _uiContext = null;
        }

        /// <summary>
        /// Raised after each add or delete, and by MarkAsDirty when a collection or one of its
        /// items changes.
        /// </summary>
        public event Action ProjectIsDirty;


        public event PropertyChangedEventHandler PropertyChanged;
        public static readonly string StateFileName = "ld.ldstate";
        /// <summary>
        /// These collections are static, so every instance reads and edits the same lists. They
        /// must be assigned before SectionName, saving or loading is used.
        /// </summary>
        public static ObservableCollection<FlashMemory> FlashMemories { get; set; } 
        public static ObservableCollection<RamMemory> RamMemories { get; set; }
        public static ObservableCollection<Section> Sections { get; set; }
        public static ObservableCollection<MemoryAllocation> MemoryAllocations { get; set; }
        /// <summary>
        /// Builds a new collection on each read: all flash names first, then all RAM names. For
        /// example, it returns FLASH2, RAM4 after one of each is added. Edits to the returned
        /// collection do not reach the memories.
        /// </summary>
        public ObservableCollection<string> SectionName 
        {
            get
            {
                ObservableCollection<string> sectionName = new ObservableCollection<string>();
                foreach (FlashMemory flashMemory in FlashMemories)
                {
                    sectionName.Add(flashMemory.flashName);
                }
                foreach (RamMemory ramMemory in RamMemories)
                {
                    sectionName.Add(ramMemory.ramName);
                }
                return sectionName;
            }
        }

        public ICommand AddFlashMemoryCommand { get; set; }
        public ICommand AddRamMemoryCommand { get; set; }
        public ICommand DeleteFlashMemoryCommand { get; set; }
        public ICommand DeleteRamMemoryCommand { get; set; }
        public ICommand AddSectionCommand { get; set; }
        public ICommand DeleteSectionCommand { get; set; }
        public ICommand AddMemoryAllocationCommand { get; set; }
        public ICommand DeleteMemoryAllocationCommand { get; set; }

        //用于给新加入的存储区编号（对应ui的号码）
        int flash_num = 2;
        /// <summary>
        /// The first RAM region added is named RAM4 and the next RAM5. The counters are not lowered
        /// on delete, so a name is never handed out twice while this instance lives.
        /// </summary>
        int ram_num = 4;

        global::Configuration.DebugConfig debug_config  = new global::Configuration.DebugConfig();


        private void AddFlashMemory()
        {
            // Send runs the delegate synchronously on the UI thread and blocks the caller until it
            // finishes. This keeps the ObservableCollection change, and the notifications bound to
            // it, on the thread that owns them.
            _uiContext.Send(_ =>
            {
                // A new region starts at address "0x0" with size 0 and takes the current counter
                // value, for example FLASH2 on the first add.
                FlashMemory flashMemory = new FlashMemory() { flashName = "FLASH" + flash_num, flashAddr = "0x0",flashSize = 0 };
                FlashMemories.Add(flashMemory);
                flash_num++;
                // The null check skips the raise when nothing has subscribed.
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty();
                }
            }, null);
        }

        private void DeleteFlashMemory(FlashMemory flashmemory)
        {
            _uiContext.Send(_ =>
            {
                // Remove does nothing if the item is absent, but ProjectIsDirty is still raised.
                FlashMemories.Remove(flashmemory);
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty();
                }

            }, null);
        }

        private void AddRamMemory()
        {
            _uiContext.Send(_ =>
            {
                RamMemory ramMemory = new RamMemory() { ramName = "RAM" + ram_num, ramAddr = "0x0", ramSize = 0 };
                RamMemories.Add(ramMemory);
                ram_num++;
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty();
                }
            }, null);
        }


        private void DeleteRamMemory(RamMemory rammemory)
        {
            _uiContext.Send(_ =>
            {
                RamMemories.Remove(rammemory);
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty();
                }
            }, null);
        }

        private void AddSection()
        {
            _uiContext.Send(_ =>
            {
                // Adds a Section with all default values for the user to fill in.
                Sections.Add(new Section() { });   
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty();
                }
            }, null);
        }

        private void DeleteSection(Section section)
        {
            _uiContext.Send(_ =>
            {
                Sections.Remove(section);
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty();
                }

            }, null);
        }


        private void DeleteMemoryAllocation(MemoryAllocation memoryAllocation)
        {
            _uiContext.Send(_ =>
            {
                MemoryAllocations.Remove(memoryAllocation);
                if (ProjectIsDirty != null)
                {
                    ProjectIsDirty();
                }

            }, null);
        }

        /// <summary>
        /// Applying changes persists the current state of all four collections.
        /// </summary>
        public void HandleApplyChanges()
        {
            SaveStateToFile();
        }

        [Serializable]
        public class LdFileState
        {
            public List<FlashMemory> FlashMemories { get; set; }
            public List<RamMemory> RamMemories { get; set; }
            public List<Section> Sections { get; set; }
            public List<MemoryAllocation> MemoryAllocations { get; set; }
        }

        public void SaveStateToFile()
        {
            // Overwrites any existing state file in Configuration.OutputPath.
            string filePath = Path.Combine(Configuration.OutputPath, StateFileName);
            // Copies each collection into a List so the saved object is a snapshot of plain lists.
            LdFileState state = new LdFileState
            {
               FlashMemories = new List<FlashMemory>(FlashMemories),
               RamMemories = new List<RamMemory>(RamMemories),
               Sections = new List<Section>(Sections),
               MemoryAllocations = new List<MemoryAllocation>(MemoryAllocations),
            };

            File.WriteAllText(filePath, JsonConvert.SerializeObject(state));
        }

        public void LoadStateFromFile()
        {
            string filePath = Path.Combine(Configuration.OutputPath, StateFileName);
            if (File.Exists(filePath))
            {
                // A null result, for example from a file whose JSON is null, returns early and
                // leaves the collections unchanged.
                LdFileState state = JsonConvert.DeserializeObject<LdFileState>(File.ReadAllText(filePath));
                if (state == null)
                {
                    return;
                }

                // Each collection is cleared before it is refilled, so loading replaces the
                // contents instead of appending. Every Clear and Add raises its own change
                // notification.
                FlashMemories.Clear();
                RamMemories.Clear();
                Sections.Clear();
                MemoryAllocations.Clear();

                foreach (var item in state.FlashMemories)
                    FlashMemories.Add(item);
                foreach (var item in state.RamMemories)
                    RamMemories.Add(item);
                foreach (var item in state.Sections)
                    Sections.Add(item);
                foreach (var item in state.MemoryAllocations)
                    MemoryAllocations.Add(item);
            }
        }

        /// <summary>
        /// Subscribes to items as they are added and unsubscribes items that are removed, so edits
        /// inside an item also mark the project dirty. Every item must implement
        /// INotifyPropertyChanged, or the cast in the loop throws.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (INotifyPropertyChanged item in e.NewItems)
                {
                    item.PropertyChanged += OnItemPropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (INotifyPropertyChanged item in e.OldItems)
                {
                    item.PropertyChanged -= OnItemPropertyChanged;
                }
            }

            MarkAsDirty();
        }

        /// <summary>
        /// Any property change on a subscribed item counts as a project change.
        /// </summary>
        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            MarkAsDirty();
        }

        /// <summary>
        /// Single place that raises ProjectIsDirty for collection and item notifications.
        /// </summary>
        private void MarkAsDirty()
        {
            if (ProjectIsDirty != null)
            {
                ProjectIsDirty();
            }
        }


    }

}
