/*
 * Lets the user adjust the options of an automatic programming run in a modal WPF dialog. The
 * constructor stores four option flags plus the chip name and OTP flag. The Loaded handler copies
 * them into the checkboxes. The set button copies the checkboxes back and closes with DialogResult
 * true, after which the caller reads the public properties. For chip names containing "187", the
 * encrypt checkbox stands for the config-word flag instead.
 */
using System;
using System.Windows;
namespace ProgramUI {
	public partial class AutoProgramConfig : Window {
		private bool isClearRomSelected;
		private bool isCheckRomSelected;
		private bool isEncryptSelecteted;
		private bool isProConfigSelected;
		private string chipName;
		private bool isOtpChip;
		/// <summary>
		/// Values are only stored here; they reach the checkboxes when the Loaded handler runs.
		/// </summary>
		public AutoProgramConfig(bool isClearRomSelected, bool isCheckRomSelected, bool isEncryptSelecteted,
			bool isProConfigSelected, string chip, bool isOtpChip) {
			this.isEncryptSelecteted = isEncryptSelecteted;
			this.isCheckRomSelected = isCheckRomSelected;
			this.isClearRomSelected = isClearRomSelected;
			this.isProConfigSelected = isProConfigSelected;
			this.chipName = chip;
			this.isOtpChip = isOtpChip;
			this.InitializeComponent();
		}
		public bool IsClearRomSelected {
			get { return isClearRomSelected; }
			set { isClearRomSelected = value; }
		}
		public bool IsCheckRomSelected {
			get { return isCheckRomSelected; }
			set { isCheckRomSelected = value; }
		}
		public bool IsEncryptSelecteted {
			get { return isEncryptSelecteted; }
			set { isEncryptSelecteted = value; }
		}
		public bool IsProConfigSelected {
			get { return isProConfigSelected; }
			set { isProConfigSelected = value; }
		}
		/// <summary>
		/// Setting DialogResult closes the dialog and makes ShowDialog return true.
		/// </summary>
		private void btn_set_Click(object sender, RoutedEventArgs e) {
			if (this.checkBox_clear.IsChecked == true) {
				isClearRomSelected = true;
			} else {
				isClearRomSelected = false;
			}
			if (this.checkBox_check.IsChecked == true) {
				isCheckRomSelected = true;
			} else {
				isCheckRomSelected = false;
			}
			// For a "187" chip, a ticked box sets the config-word flag; an unticked box clears
			// both flags.
			if (this.checkBox_Encrypt.IsChecked == true) {
				if (chipName.Contains("187")) {
					isProConfigSelected = true;
				} else {
					isEncryptSelecteted = true;
				}
			} else {
				isEncryptSelecteted = false;
				isProConfigSelected = false;
			}
			this.DialogResult = true;
		}
		/// <summary>
		/// Closes with false and leaves every flag as it was passed in.
		/// </summary>
		private void btn_cancel_Click(object sender, RoutedEventArgs e) {
			this.DialogResult = false;
		}
		private void AutoPro_Loaded(object sender, RoutedEventArgs e) {
			// The program step is always ticked and cannot be turned off here.
			this.checkBox_pro.IsChecked = true;
			this.checkBox_pro.IsEnabled = false;
			// OTP chips hide and untick the clear option, so btn_set then stores false for it.
			if (isOtpChip) {
				this.checkBox_clear.Visibility = Visibility.Hidden;
				this.checkBox_clear.IsChecked = false;
			} else {
				if (isClearRomSelected) {
					this.checkBox_clear.IsChecked = true;
				} else {
					this.checkBox_clear.IsChecked = false;
				}
			}
			if (isCheckRomSelected) {
				this.checkBox_check.IsChecked = true;
			} else {
				this.checkBox_check.IsChecked = false;
			}
			if (isEncryptSelecteted) {
				this.checkBox_Encrypt.IsChecked = true;
			} else {
				this.checkBox_Encrypt.IsChecked = false;
			}
			// For "187" chips the box is relabelled and shows the config-word flag, overriding the
			// state set just above.
			if (chipName.Contains("187")) {
				this.checkBox_Encrypt.Content = "配置字编程";
				if (isProConfigSelected) {
					this.checkBox_Encrypt.IsChecked = true;
				} else {
					this.checkBox_Encrypt.IsChecked = false;
				}
			}
		}
	}
}
