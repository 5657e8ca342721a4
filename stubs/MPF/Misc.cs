// Stand-in for Microsoft's MPF project framework ("Managed Package Framework for Projects",
// namespace Microsoft.VisualStudio.Project), which was compiled into the package as source and is
// not served by any registry. This folder holds only the types and members that part 011
// (IXBEREX.ProjectManager) calls or overrides, written from those callers; it is compiled into 011
// (011 overrides its protected internal members). This file: constants, small helpers, attributes.
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Microsoft.VisualStudio.Project
{
    /// <summary>Result of a build run through MSBuild.</summary>
    public enum MSBuildResult
    {
        Successful,
        Failed,
        Suspended,
        Resumed
    }

    /// <summary>Command status bits a node returns from QueryStatusOnNode.</summary>
    [Flags]
    public enum QueryStatusResult
    {
        NOTSUPPORTED = 0,
        SUPPORTED = 1,
        ENABLED = 2,
        LATCHED = 4,
        NINCHED = 8,
        INVISIBLE = 16
    }

    /// <summary>
    /// The filter commands of the framework's build of Solution Explorer, in the VS 2000 command
    /// group (guidVSStd2K): new folder (sub-filter), create filter and add new filter.
    /// </summary>
    public enum VsCommands2K
    {
        NEWFOLDER = 0x7F00,
        CREATEFILTER = 0x7F01,
        ADDNEWFILTER = 0x7F02
    }

    public enum HierarchyAddType
    {
        AddNewItem,
        AddExistingItem
    }

    /// <summary>Item type and metadata names of the project file.</summary>
    public static class ProjectFileConstants
    {
        public const string Include = "Include";
        public const string DependentUpon = "DependentUpon";
        public const string Reference = "Reference";
        public const string ProjectReference = "ProjectReference";
        public const string COMReference = "COMReference";
        public const string Folder = "Folder";
        public const string WebReference = "WebReference";
        public const string WebReferenceFolder = "WebReferenceFolder";
        public const string Compile = "Compile";
        public const string Content = "Content";
        public const string None = "None";
        public const string Filter = "Filter";
    }

    internal static class NativeMethods
    {
        public const int MAX_PATH = 260;
        public const int IDYES = 6;
        public const int IDNO = 7;
        public const int S_OK = 0;
        public const int OLE_E_PROMPTSAVECANCELLED = unchecked((int)0x8004000C);

        /// <summary>Two paths name the same file: full paths compared without case and trailing separators.</summary>
        public static bool IsSamePath(string file1, string file2)
        {
            if (file1 == null || file1.Length == 0)
                return file2 == null || file2.Length == 0;
            if (file2 == null || file2.Length == 0)
                return false;
            return string.Compare(Normalize(file1), Normalize(file2), StringComparison.OrdinalIgnoreCase) == 0;
        }

        internal static string Normalize(string path)
        {
            string p = path.Replace('\\', '/');
            try
            {
                if (Path.IsPathRooted(p))
                    p = Path.GetFullPath(p);
            }
            catch (ArgumentException)
            {
            }
            return p.TrimEnd('/');
        }
    }

    /// <summary>The framework's strings (English texts).</summary>
    internal static class SR
    {
        public const string Misc = "Misc";
        public const string FullPath = "FullPath";
        public const string FullPathDescription = "FullPathDescription";
        public const string FileAlreadyExists = "FileAlreadyExists";
        public const string FileOrFolderAlreadyExists = "FileOrFolderAlreadyExists";
        public const string FileProperties = "FileProperties";
        public const string FolderProperties = "FolderProperties";
        public const string PathTooLong = "PathTooLong";
        public const string RenameFolder = "RenameFolder";
        public const string URL = "URL";

        static readonly Dictionary<string, string> texts = new Dictionary<string, string>
        {
            { Misc, "Misc" },
            { FullPath, "Full Path" },
            { FullPathDescription, "Location of the folder" },
            { FileAlreadyExists, "A file with name '{0}' already exists. Do you want to replace it?" },
            { FileOrFolderAlreadyExists, "A file or folder with the name '{0}' already exists on disk at this location. Please choose another name." },
            { FileProperties, "File Properties" },
            { FolderProperties, "Folder Properties" },
            { PathTooLong, "The path {0} is too long." },
            { RenameFolder, "Error renaming folder: {0}" },
            { URL, "URL" },
        };

        /// <summary>
        /// This stub ignores the culture and looks the name up in its fixed table of English texts,
        /// and a name not in the table comes back unchanged; MPF instead reads the text from its
        /// resources for the culture given.
        /// </summary>
        public static string GetString(string name, CultureInfo culture)
        {
            string text;
            return texts.TryGetValue(name, out text) ? text : name;
        }

        public static string GetString(string name)
        {
            return GetString(name, CultureInfo.CurrentUICulture);
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    internal sealed class SRDescriptionAttribute : DescriptionAttribute
    {
        private bool replaced;
        public SRDescriptionAttribute(string description) : base(description) { }
        public override string Description
        {
            get
            {
                if (!replaced)
                {
                    replaced = true;
                    DescriptionValue = SR.GetString(base.Description);
                }
                return base.Description;
            }
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    internal sealed class SRCategoryAttribute : CategoryAttribute
    {
        public SRCategoryAttribute(string category) : base(category) { }
        protected override string GetLocalizedString(string value)
        {
            return SR.GetString(value);
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    internal sealed class LocDisplayNameAttribute : DisplayNameAttribute
    {
        private readonly string name;
        public LocDisplayNameAttribute(string name) { this.name = name; }
        public override string DisplayName { get { return SR.GetString(name); } }
    }

    /// <summary>Marks a property as visible (or not) to automation.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Method, Inherited = false)]
    public sealed class AutomationBrowsableAttribute : Attribute
    {
        public AutomationBrowsableAttribute(bool browsable) { Browsable = browsable; }
        public bool Browsable { get; private set; }
    }

    /// <summary>The images of the tree nodes.</summary>
    public class ImageHandler : IDisposable
    {
        private ImageList imageList = new ImageList();
        private List<IntPtr> iconHandles;

        public void AddImage(System.Drawing.Image image)
        {
            if (image == null) throw new ArgumentNullException("image");
            imageList.Images.Add(image);
            if (iconHandles != null) iconHandles.Add(IntPtr.Zero);
        }

        /// <summary>The icon handle of the image at the index, made once and kept.</summary>
        public IntPtr GetIconHandle(int iconIndex)
        {
            if (iconIndex < 0 || iconIndex >= imageList.Images.Count)
                throw new ArgumentOutOfRangeException("iconIndex");
            if (iconHandles == null)
            {
                iconHandles = new List<IntPtr>(imageList.Images.Count);
                for (int i = 0; i < imageList.Images.Count; i++) iconHandles.Add(IntPtr.Zero);
            }
            if (iconHandles[iconIndex] == IntPtr.Zero)
            {
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(imageList.Images[iconIndex]))
                    iconHandles[iconIndex] = bitmap.GetHicon();
            }
            return iconHandles[iconIndex];
        }

        public void Dispose()
        {
            iconHandles = null;
            imageList.Dispose();
        }
    }

    /// <summary>Objects kept under cookies 1, 2, ... (the item ids of the nodes).</summary>
    public class EventSinkCollection : IEnumerable<object>
    {
        private readonly List<object> items = new List<object>();

        public uint Add(object o)
        {
            int i = items.IndexOf(null);
            if (i >= 0)
            {
                items[i] = o;
                return (uint)(i + 1);
            }
            items.Add(o);
            return (uint)items.Count;
        }

        public void Remove(object o)
        {
            int i = items.IndexOf(o);
            if (i >= 0) items[i] = null;
        }

        public object this[uint cookie]
        {
            get { return cookie > 0 && cookie <= items.Count ? items[(int)cookie - 1] : null; }
            set { items[(int)cookie - 1] = value; }
        }

        public int Count { get { return items.Count; } }

        public void Clear() { items.Clear(); }

        public IEnumerator<object> GetEnumerator()
        {
            foreach (object o in items)
                if (o != null) yield return o;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Asks the shell's IVsTrackProjectDocuments2 before items are added and tells it after.</summary>
    internal class TrackDocumentsHelper
    {
        private readonly ProjectNode projectMgr;

        public TrackDocumentsHelper(ProjectNode project) { projectMgr = project; }

        private IVsTrackProjectDocuments2 GetTracker()
        {
            return projectMgr.Site == null ? null : projectMgr.GetService(typeof(SVsTrackProjectDocuments)) as IVsTrackProjectDocuments2;
        }

        public bool CanAddItems(string[] files, VSQUERYADDFILEFLAGS[] flags)
        {
            if (files == null || files.Length == 0) return false;
            IVsTrackProjectDocuments2 tracker = GetTracker();
            if (tracker == null) return true;
            VSQUERYADDFILERESULTS[] summary = new VSQUERYADDFILERESULTS[1];
            ErrorHandler.ThrowOnFailure(tracker.OnQueryAddFiles(projectMgr, files.Length, files, flags, summary, null));
            return summary[0] != VSQUERYADDFILERESULTS.VSQUERYADDFILERESULTS_AddNotOK;
        }

        public void OnItemAdded(string file, VSADDFILEFLAGS flag)
        {
            IVsTrackProjectDocuments2 tracker = GetTracker();
            if (tracker != null)
                ErrorHandler.ThrowOnFailure(tracker.OnAfterAddFilesEx(projectMgr, 1, new string[] { file }, new VSADDFILEFLAGS[] { flag }));
        }
    }

    public static class Utilities
    {
        /// <summary>The images of a bitmap strip of 16x16 images (magenta is transparent).</summary>
        public static ImageList GetImageList(Stream imageStream)
        {
            ImageList list = new ImageList();
            if (imageStream == null) return list;
            list.ColorDepth = ColorDepth.Depth24Bit;
            list.ImageSize = new System.Drawing.Size(16, 16);
            // The strip is kept: the list reads its images from it when they are used.
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(imageStream);
            list.Images.AddStrip(bitmap);
            list.TransparentColor = System.Drawing.Color.Magenta;
            return list;
        }

        /// <summary>True while an automation function (a macro or add-in) runs: then no dialog is shown.</summary>
        public static bool IsInAutomationFunction(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null) return false;
            IVsExtensibility3 extensibility = serviceProvider.GetService(typeof(EnvDTE.IVsExtensibility)) as IVsExtensibility3;
            if (extensibility == null) return false;
            int inAutomation;
            ErrorHandler.ThrowOnFailure(extensibility.IsInAutomationFunction(out inAutomation));
            return inAutomation != 0;
        }
    }

    public static class UIHierarchyUtilities
    {
        /// <summary>The hierarchy window (Solution Explorer) of the guid, or null when the shell has none.</summary>
        public static IVsUIHierarchyWindow GetUIHierarchyWindow(IServiceProvider serviceProvider, Guid persistenceSlot)
        {
            if (serviceProvider == null) return null;
            IVsUIShell shell = serviceProvider.GetService(typeof(SVsUIShell)) as IVsUIShell;
            if (shell == null) return null;
            IVsWindowFrame frame;
            object pvar;
            if (ErrorHandler.Succeeded(shell.FindToolWindow(0, ref persistenceSlot, out frame)) && frame != null
                && ErrorHandler.Succeeded(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out pvar)))
                return pvar as IVsUIHierarchyWindow;
            return null;
        }
    }
}
