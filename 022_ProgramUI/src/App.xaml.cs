/*
 * Reads the first command-line argument at startup and, when it is "HR10M" or "ICD", records it as
 * UserInterface.DeviceType; any other value, or no argument, leaves the device type unchanged.
 */
using System.Windows;

namespace ProgramUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0)
            {
                string param = e.Args[0];
                if (param == "HR10M")
                {
                    UserInterface.DeviceType = "HR10M";
                }
                else if (param == "ICD")
                {
                    UserInterface.DeviceType = "ICD";
                }
               

            }
        }
    }
}
