/*
 * Declares the contract a model type must fulfil: it is handed a Controller and a UserInterface,
 * and exposes operations called by name, with file and project paths passed as strings.
 */
using System;
using System.Timers;
using System.Windows;

namespace ProgramUI
{
    // 模型接口
    public interface IModel
    {
        /// <summary>
        /// Takes the Controller and UserInterface in one call; no other member receives either of
        /// them.
        /// </summary>
        void SetController(Controller controller, UserInterface userinterface);
        void OpenFile(String fileName);
        void EditHex();
        void OpenConfigDialog(Boolean fromWindow);
        void DownloadChipInfoAndTiming();
        void SelectChip();
        void ConnectDevice();
        void ProDownloadHexData();
        void ProReadRom();
        void ProCheckSpace();
        void ProCheckRom();
        void ProProgram();
        void EncryptChip();
        /// <summary>
        /// The only member that returns a value; every other member returns void.
        /// </summary>
        bool ProConfigProgram();
        void AutoProConfig();
        void AutoProgram();
        void SetSerialNumber();
        void ClearAll();
        void OpenProjectFile(String filename);
        void ExportProjectFile(String filename);
        void ConnectThreadFunc();
        void ClearArea(int index);
    }
}
