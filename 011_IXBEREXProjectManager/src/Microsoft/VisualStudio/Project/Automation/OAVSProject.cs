using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.VisualStudio.Project.Automation
{
    /// <summary>
    /// Represents the automation object for OAVSProject, will return an instance of this class
    /// for the VSProject property of the project.
    /// </summary>
    [CLSCompliant(false)]
    [ComVisible(true)]
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "OAVS")]
    public class OAVSProject : VSLangProj.VSProject
    {
        #region fields
        /// <summary>
        /// Set only by the constructor, which does not check for null; every member below
        /// dereferences it.
        /// </summary>
        private ProjectNode project;
        /// <summary>
        /// Null until Events is first read.
        /// </summary>
        private OAVSProjectEvents events;
        #endregion
        #region ctors
        /// <summary>
        /// Constructor for the OAVSProjct
        /// </summary>
        public OAVSProject(ProjectNode project)
        {
            this.project = project;
        }
        #endregion

        #region VSLangProj.VSProject

        /// <summary>
        /// Currently not implemented.
        /// </summary>
        public virtual EnvDTE.ProjectItem AddWebReference(string bstrUrl)
        {
            throw new System.NotImplementedException();
        }

        public virtual VSLangProj.BuildManager BuildManager
        {
            get
            {
                // A new build manager wrapper is created on every read, so callers should not
                // compare two reads by reference.
                return new OABuildManager(project);
            }
        }

        /// <summary>
        /// Currently not implemented.
        /// </summary>
        public virtual void CopyProject(string bstrDestFolder, string bstrDestUNCPath, VSLangProj.prjCopyProjectOption copyProjectOption, string bstrUsername, string bstrPassword)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Currently not implemented.
        /// </summary>
        public virtual EnvDTE.ProjectItem CreateWebReferencesFolder()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Returns the automation object for the dte
        /// </summary>
        public virtual EnvDTE.DTE DTE
        {
            get
            {
                // The service is looked up through the project's site on every read rather than
                // cached.
                return (EnvDTE.DTE)this.project.Site.GetService(typeof(EnvDTE.DTE));
            }
        }

        /// <summary>
        /// Returns the events availabel for a project.
        /// </summary>
        public virtual VSLangProj.VSProjectEvents Events
        {
            get
            {
                // Created on first use and then cached, so every caller gets the same events
                // object and handlers attached to it stay attached.
                if (this.events == null)
                    this.events = new OAVSProjectEvents(this);
                return this.events;
            }
        }

        /// <summary>
        /// Not implemented currently.
        /// </summary>        
        public virtual void Exec(VSLangProj.prjExecCommand command, int bSuppressUI, object varIn, out object pVarOut)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Not implemented currently.
        /// </summary>        
        public virtual void GenerateKeyPairFiles(string strPublicPrivateFile, string strPublicOnlyFile)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Not implemented currently.
        /// </summary>        
        public virtual string GetUniqueFilename(object pDispatch, string bstrRoot, string bstrDesiredExt)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Not implemented currently.
        /// </summary>
        public virtual VSLangProj.Imports Imports
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Returns the containing automation project object.
        /// </summary>
        public virtual EnvDTE.Project Project
        {
            get
            {
                // Null when the project's automation object is not an EnvDTE.Project.
                return this.project.GetAutomationObject() as EnvDTE.Project;
            }
        }

        /// <summary>
        /// Returns a  wrapper around the ReferenceContainerNode of the project.
        /// </summary>
        public virtual VSLangProj.References References
        {
            get
            {
                // Null is returned both when the project has no reference container and when the
                // container is not a ReferenceContainerNode.
                ReferenceContainerNode referenceContainer = this.project.GetReferenceContainer() as ReferenceContainerNode;
                if (referenceContainer == null)
                    return null;
                // Null when the container's automation object does not implement
                // VSLangProj.References.
                return referenceContainer.Object as VSLangProj.References;
            }
        }

        /// <summary>
        /// Currently not implemented.
        /// </summary>
        public virtual void Refresh()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Currently not implemented.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        public virtual string TemplatePath
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Not currently implemented.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        public virtual EnvDTE.ProjectItem WebReferencesFolder
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Not currently implemented.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations")]
        public virtual bool WorkOffline
        {
            get
            {
                throw new System.NotImplementedException();
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }
        #endregion
    }
}
