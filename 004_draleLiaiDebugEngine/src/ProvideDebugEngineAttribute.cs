using System;
using Microsoft.VisualStudio.Shell;

namespace draleLia.iDebugEngine
{
    /// <summary>
    /// Registers the engine with the Visual Studio debugger, the way the project registers its
    /// packages: put [ProvideDebugEngine] on the package that ships iDebugEngine.dll (011's
    /// ProjectManagerPackage), and the package's pkgdef gets the AD7Metrics entry and the COM
    /// classes of Engine and ProgramProvider. Without them the SDM cannot create the engine that
    /// Utils.LaunchDebug asks for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class ProvideDebugEngineAttribute : RegistrationAttribute
    {
        /// <summary>
        /// The default port supplier (the local machine). Its ports are IDebugDefaultPort2, which
        /// Engine.ResumeProcess casts to.
        /// </summary>
        public const string DefaultPortSupplier = "{708C1ECA-FF48-11D2-904F-00C04FA302A1}";

        private static string EngineKey { get { return @"AD7Metrics\Engine\" + iConstants.EngineId; } }

        public override void Register(RegistrationContext context)
        {
            using (Key engine = context.CreateKey(EngineKey))
            {
                engine.SetValue("Name", iConstants.EngineName);
                engine.SetValue("CLSID", typeof(Engine).GUID.ToString("B").ToUpperInvariant());
                engine.SetValue("ProgramProvider", typeof(ProgramProvider).GUID.ToString("B").ToUpperInvariant());
                engine.SetValue("PortSupplier", DefaultPortSupplier);
                // What the engine implements: breakpoints by address and from the call stack,
                // disassembly and launch/attach; it has no exceptions.
                engine.SetValue("Attach", 1);
                engine.SetValue("AddressBP", 1);
                engine.SetValue("CallstackBP", 1);
                engine.SetValue("Disassembly", 1);
                engine.SetValue("Exceptions", 0);
                // Utils.Instance holds the session that 011's LaunchDebug set up, so the engine
                // must load in the IDE process, in the same iDebugEngine.dll as the package.
                engine.SetValue("AlwaysLoadLocal", 1);
                engine.SetValue("AlwaysLoadProgramProviderLocal", 1);
            }
            RegisterClass(context, typeof(Engine));
            RegisterClass(context, typeof(ProgramProvider));
        }

        private static void RegisterClass(RegistrationContext context, Type type)
        {
            using (Key key = context.CreateKey(@"CLSID\" + type.GUID.ToString("B").ToUpperInvariant()))
            {
                key.SetValue("InprocServer32", context.InprocServerPath);
                key.SetValue("Class", type.FullName);
                key.SetValue("Assembly", type.Assembly.FullName);
                key.SetValue("ThreadingModel", "Both");
                // iDebugEngine.dll sits beside the package's own assembly.
                string codeBase = context.CodeBase;
                key.SetValue("CodeBase", codeBase.Substring(0, codeBase.LastIndexOfAny(new char[] { '\\', '/' }) + 1)
                    + type.Assembly.GetName().Name + ".dll");
            }
        }

        public override void Unregister(RegistrationContext context)
        {
            context.RemoveKey(EngineKey);
            context.RemoveKey(@"CLSID\" + typeof(Engine).GUID.ToString("B").ToUpperInvariant());
            context.RemoveKey(@"CLSID\" + typeof(ProgramProvider).GUID.ToString("B").ToUpperInvariant());
        }
    }
}
