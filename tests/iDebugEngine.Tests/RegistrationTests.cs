using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using draleLia.iDebugEngine;
using Xunit;

namespace iDebugEngine.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// What the SDM reads before it creates anything: the engine's metrics, its program
        /// provider's COM class, and the default port supplier that ResumeProcess relies on.
        /// </summary>
        [Fact]
        public void Registration_joins_the_engine_its_program_provider_and_the_default_port()
        {
            VSHost.Registry registry = new VsHost().Registry;
            var metrics = registry[@"AD7Metrics\Engine\{7745DC5B-3E73-4B8B-B0CA-245D03DDCE59}"];
            Assert.Equal("{708C1ECA-FF48-11D2-904F-00C04FA302A1}", metrics["PortSupplier"]);
            Assert.Equal(1, metrics["AlwaysLoadLocal"]);

            var engine = registry[@"CLSID\" + metrics["CLSID"]];
            Assert.Equal(System.IO.Path.Combine(Session.TestDir, "iDebugEngine.dll"), engine["CodeBase"]);
            var provider = registry[@"CLSID\" + metrics["ProgramProvider"]];
            Assert.Equal(engine["Assembly"], provider["Assembly"]);

            // The classes the SDM creates are the ones it casts to the engine and provider interfaces.
            Assert.IsAssignableFrom<IDebugEngineLaunch2>(Activator.CreateInstance(Type.GetType(engine["Class"] + ", " + engine["Assembly"], true)));
            Assert.IsAssignableFrom<IDebugProgramProvider2>(Activator.CreateInstance(Type.GetType(provider["Class"] + ", " + provider["Assembly"], true)));
        }
    }
}
