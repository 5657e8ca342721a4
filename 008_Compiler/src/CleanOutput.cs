/*
 * Deletes build products from the output folder as an MSBuild task. Execute first calls
 * Configuration.Initial, then reads shared static state from Configuration (OutputPath,
 * source_items, ProjectName, hrcoCompiledFile, LibDependences) to decide what to remove. Each
 * source file selects a set of per-file extensions by its own extension, outputs named after
 * ProjectName are removed as well, and then the library folders listed in LibDependences are
 * deleted. Failures are reported through MSBuild logging under the shared ErrorCount cap, and they
 * make the task return false.
 */
using System;
using System.Linq;
using Microsoft.Build.Utilities;
using System.IO;

namespace Compiler
{
    public class CleanOutput : Task
    {
        public override bool Execute()
        {
            // Initial refreshes the toolchain paths and LibDependences from CompileOption. It does
            // not set OutputPath or source_items, so those keep whatever values were stored in
            // Configuration before this task runs.
            Configuration.Initial();
            try
            {
                if (!Directory.Exists(Configuration.OutputPath))
                {
                    // ErrorCount is static and shared with the other tasks. Once 50 errors have
                    // been counted, further errors are not logged, but the task still returns
                    // false.
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.OUTPUTPATH + ":" + Configuration.OutputPath + Message.DONOTEXIST);
                    }
                    return false;
                }

                // When source_items is null nothing is deleted, including the LibDependences
                // folders below, and the task still returns true.
                if (Configuration.source_items != null && Directory.Exists(Configuration.OutputPath))
                {
                    // Extensions removed for each C source, appended to the source's base name:
                    // main.c with OutputPath out removes out\main.obj, out\main.map and the like
                    // when they exist.
                    string[] obExt = {".I",".bk",".bks",
                                    ".IASM",".asm",".cdbg",
                                    ".cg",".coff",".err",".func",
                                    ".map",".obj",".symt",".IR",
                                    ".o",".ld"
                                    };

                    // Extensions removed for each .asm or .s source, again appended to the
                    // source's base name.
                    string[] coeaExt = {".dbg",".err",".IASM",".map",".cof",".obj",".o",".bk",".acoff"
                    };

                    // Extensions removed for files named after ProjectName rather than after any
                    // source.
                    string[] ExObjExt = {".asm.rela",".ccof",".dsym",".err",".hex",".line",".lst",
                                ".map",".rela",".cof",".elf",".hex.rel",".hex.hcf",
                                ".hex.addrel",".hrlib",".alist",".idb",".idb_d",
                                ".bki",".call",".a"
                                };
                             
                    foreach (string srcFile in Configuration.source_items)
                    {
                        // Extension checks are lowercased, so MAIN.C and main.c take the same
                        // branch.
                        if(Path.GetExtension(srcFile).ToLower().Equals(".c"))
                        {
                            string srcFileName = Path.GetFileNameWithoutExtension(srcFile);
                            foreach(string ext in obExt)
                            {
                                if(File.Exists(Configuration.OutputPath + "\\" + srcFileName + ext))
                                    File.Delete(Configuration.OutputPath + "\\" + srcFileName + ext) ;
                            }
                        }
                        else if(Path.GetExtension(srcFile).ToLower().Equals(".asm") || Path.GetExtension(srcFile).ToLower().Equals(".s"))
                        {
                            string srcFileName = Path.GetFileNameWithoutExtension(srcFile);
                            foreach(string ext in coeaExt)
                            {
                                if(File.Exists(Configuration.OutputPath + "\\" + srcFileName + ext))
                                    File.Delete(Configuration.OutputPath + "\\" + srcFileName + ext);
                            }
                        }
                        else if((!Path.GetExtension(srcFile).ToLower().Equals(".obj")) && (!Path.GetExtension(srcFile).ToLower().Equals(".o")))
                        {
                            if(Path.GetExtension(srcFile).ToLower().Equals(".hrlib"))
                            {
                                string libDir = Configuration.OutputPath + "\\" + Path.GetFileNameWithoutExtension(srcFile);
                                if(Directory.Exists(libDir))
                                    Directory.Delete(libDir,true);
                            }
                        }

                        // This block and the three deletions after it don't depend on srcFile. The
                        // first pass removes these files and later passes find nothing; with an
                        // empty source_items they are not removed at all.
                        foreach (string ext in ExObjExt)
                        {
                            if (File.Exists(Configuration.OutputPath + "\\" + Configuration.ProjectName + ext))
                                File.Delete(Configuration.OutputPath + "\\" + Configuration.ProjectName + ext);
                        }

                        if (File.Exists(Configuration.OutputPath + "\\" + Configuration.ProjectName + " dis.asm"))
                            File.Delete(Configuration.OutputPath + "\\" + Configuration.ProjectName + " dis.asm");

                        if (File.Exists(Configuration.hrcoCompiledFile))
                            File.Delete(Configuration.hrcoCompiledFile);

                        if (File.Exists(Configuration.OutputPath + "\\ram.tmp"))
                        {
                            File.Delete(Configuration.OutputPath + "\\ram.tmp");
                        }
                    }

                    //delete the extracted file from lib file
                    if (Configuration.LibDependences != "")
                    {
                        // LibDependences is comma separated. Each entry's base name is a folder in
                        // the output path that is deleted. An entry with an empty base name, as
                        // from "a,,b", is skipped.
                        string[] libs = Configuration.LibDependences.Split(',');
                        foreach (string lib in libs)
                        {
                            if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(lib)))
                                continue;
                            // Entries are not trimmed: "a.lib, b.lib" gives the folders a and "
                            // b".
                            string extractedPath = Configuration.OutputPath + "\\" + Path.GetFileNameWithoutExtension(lib);
                            if (Directory.Exists(extractedPath))
                                Directory.Delete(extractedPath, true);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {

                // A new TaskLoggingHelper bound to this task is used here. The logged message is a
                // fixed text and carries no details from the caught exception.
                TaskLoggingHelper Log = new TaskLoggingHelper(this);
                if (Configuration.ErrorCount < 50)
                {
                    Configuration.ErrorCount++;
                    Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.CLEANEXCEPTION);
                }
                return false;
            }            
        }
    }
}
