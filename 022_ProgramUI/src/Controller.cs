/*
 * Passes each screen command straight to the model and each display request straight to the user
 * interface, adding no logic of its own. Both references are set only in the constructor, so the
 * controller must be built once both exist. A null for either fails only at the first call that
 * uses it.
 */
using System;

namespace ProgramUI
{
    // 控制器: the screen's commands go to the model, the model's results come back to the screen.
    public class Controller
    {
        private IModel model;
        private UserInterface userInterface;

        public Controller(IModel model, UserInterface userInterface)
        {
            this.model = model;
            this.userInterface = userInterface;
        }

        public void OpenFile(String fileName) { model.OpenFile(fileName); }
        public void EditHex() { model.EditHex(); }
        public void OpenConfigDialog(Boolean fromWindow) { model.OpenConfigDialog(fromWindow); }
        public void SelectChip() { model.SelectChip(); }
        public void ConnectDevice() { model.ConnectDevice(); }
        public void ProDownloadHexData() { model.ProDownloadHexData(); }
        public void ProReadRom() { model.ProReadRom(); }
        public void ProCheckSpace() { model.ProCheckSpace(); }
        public void ProCheckRom() { model.ProCheckRom(); }
        public void ProProgram() { model.ProProgram(); }
        public void EncryptChip() { model.EncryptChip(); }
        /// <summary>
        /// The only command with a result: the model's bool is handed back unchanged to the caller.
        /// </summary>
        public bool ProConfigProgram() { return model.ProConfigProgram(); }
        public void AutoProConfig() { model.AutoProConfig(); }
        public void AutoProgram() { model.AutoProgram(); }
        public void SetSerialNumber() { model.SetSerialNumber(); }
        public void ClearAll() { model.ClearAll(); }
        public void ClearArea(int index) { model.ClearArea(index); }
        public void OpenProjectFile(String filename) { model.OpenProjectFile(filename); }
        public void ExportProjectFile(String filename) { model.ExportProjectFile(filename); }

        /// <summary>
        /// These four go the other way, from the model's side to the screen, each to one
        /// UserInterface update method.
        /// </summary>
        public void DisplayUIInformation(String information) { userInterface.UpdateToUI(information); }
        public void DisplayStatusInfo(String status) { userInterface.UpdateStatus(status); }
        public void DiaplayCurrentHexFileName(String name) { userInterface.UpdateHexName(name); }
        public void DisplayCheckSum(String sum) { userInterface.UpdateHexSum(sum); }
    }
}
