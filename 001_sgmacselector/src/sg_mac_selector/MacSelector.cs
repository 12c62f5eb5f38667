/*
 * Lists network adapters found through WMI with their MAC addresses, plus one editable custom row,
 * and writes the chosen address as a string value under a LocalMachine registry subkey. The
 * constructor fills the grid from WMI and the registry before hooking VisibleChanged, so the
 * grid's first visibility change can size the form to the rows. The selection, click, edit and key
 * handlers keep the Apply button, the status text and mCustomMac in step. Apply writes the
 * selected address, then the custom address, then reads the stored value back into the read-only
 * text box. SetMac is public and static, so it works without building the form.
 */
using System;
using System.Collections.ObjectModel;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;
using General;

namespace sg_mac_selector
{
	public class MacSelector : Form
	{
		private System.ComponentModel.IContainer components;
		private DataGridView mGridInfo;
		private Label mLblMac;
		private TextBox mTextMac;
		private Button mButtonOk;
		private Button mButtonCancel;
		private Label mLblInfo;
		private DataGridViewTextBoxColumn mGridName;
		private DataGridViewTextBoxColumn mGridMac;
		private StatusStrip mStrip;
		private ToolStripStatusLabel mStatus;

		public MacSelector()
		{
			InitializeComponent();
			displayMacAddresses();

			// Kind of a hack to force the form to resize.
			this.mGridInfo.VisibleChanged +=
				new EventHandler(mGridInfo_VisibleChanged);
		}

		private void mGridInfo_VisibleChanged(object sender, EventArgs e)
		{
			resize();
		}

		/// <summary>
		/// Text of the custom row: a stored valid address, the last edited cell value, or the
		/// placeholder. Apply saves it with clearIfInvalid, so the placeholder or any invalid text
		/// is stored as an empty string.
		/// </summary>
		private string mCustomMac = "";
		private const string REGISTRY_SUBKEY = @"SOFTWARE\Melteto\VPN Client";
		private const string REGISTRY_VALUE_MAC = "DhcpHardwareAddress";
		private const string REGISTRY_VALUE_CUSTOM_MAC = "DhcpHardwareAddressCustom";
		private const int MAC_ADDRESS_LENGTH = 12; // of hex digits.
		private const string CUSTOM_INTERFACE = "Custom"; // Internally-used interface name.
		private const string CUSTOM_MAC = "<Edit>";
		private const string IGNORE_INTERFACE = "Torvonix"; // Interface of VPN client virtual adapter.

		public static string SetMac(string mac)
		{
			return setMac(mac, REGISTRY_VALUE_MAC, false);
		}

		/// <summary>
		/// Returns null on success, otherwise a message for the status bar. With clearIfInvalid
		/// set, an invalid address is stored as "" instead of being refused.
		/// </summary>
		private static string setMac(string mac, string registryValue, bool clearIfInvalid)
		{
			if (!validateMac(mac))
			{
				if (clearIfInvalid)
				{
					mac = "";
				}
				else
				{
					return "The MAC address is invalid";
				}
			}

			try
			{
				// Opens with write access. A missing subkey gives null; failures such as denied
				// access throw and are reported by the catch.
				RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(REGISTRY_SUBKEY, true);
				if (rootKey == null)
				{
					return "The Windows registry subkey does not exist";
				}

				// WARN: Changing the registry value include changing the registry key's last
				// modifed time. As a result, the VPN client will throw away all configuration
				// changes during the running of this applet. Probably OK because this applet
				// may change other things that VPN clients might notice.
				rootKey.SetValue(registryValue, mac, RegistryValueKind.String);
				rootKey.Close();
			}
			catch
			{
				return "Failed to set the Windows registry value";
			}

			return null;
		}

		/// <summary>
		/// Counts hex digits and skips colons and hyphens wherever they appear. For example,
		/// "00:1A:2B:3C:4D:5E" has 17 characters, 5 of them separators, so 12 digits and true. An
		/// empty string gives 0 digits and false.
		/// </summary>
		private static bool validateMac(string mac)
		{
			int digitCount = 0;
			for (int i = 0; i < mac.Length; i++)
			{
				digitCount++; // One more hex digit.
				// Ignore separators (colon or hyphen, generally)
				if (mac[i] == ':' || mac[i] == '-')
				{
					digitCount--;
				}
				else if (mac[i] < '0' || mac[i] > '9')
				{
					if (mac[i] < 'a' || mac[i] > 'f')
					{
						if (mac[i] < 'A' || mac[i] > 'F')
						{
							return false;
						}
					}
				}
			}
			return digitCount == MAC_ADDRESS_LENGTH;
		}

		/// <summary>
		/// Any failure, including a missing key or value, yields "". Upper-casing lets the
		/// comparisons in displayMacAddresses and updateOkButton match upper-cased grid values.
		/// </summary>
		private string getMac(string registryValue)
		{
			string mac = "";

			try
			{
				RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(REGISTRY_SUBKEY, false);
				mac = (String) rootKey.GetValue(registryValue);
				rootKey.Close();
				mac = mac.ToUpper();
			}
			catch
			{
				mac = "";
			}

			return mac;
		}

		private void displayMacAddresses()
		{
			Collection<string> names = new Collection<string>();
			Collection<string> macs = new Collection<string>();
			string ignoreMac = "";
			
			// Get configured MAC addresses.
			ManagementClass adapters = new ManagementClass("Win32_NetworkAdapterConfiguration");
			foreach (ManagementObject o in adapters.GetInstances())
			{
				string mac = (string) o["MacAddress"];
				string name = (string) o["Caption"];
				if (mac != null && name != null)
				{
					// Remembers the MAC of the last adapter whose caption contains
					// IGNORE_INTERFACE, so an earlier-kept row with the same MAC can be dropped
					// below.
					if (name.Contains(IGNORE_INTERFACE))
					{
						ignoreMac = mac;
						continue;
					}

					// Sometimes there are dups.
					if (macs.Contains(mac))
					{
						// Duplicate MAC/NIC
						continue;
					}

					// Cuts the caption through "] ", so "[00000007] Intel Adapter" becomes "Intel
					// Adapter". Without a ']', IndexOf returns -1 and only the first character is
					// dropped.
					name = name.Substring(name.IndexOf(']') + 2);
					names.Add(name);
					macs.Add(mac);
				}
			}

			// At most one row can match, because duplicate MACs were skipped while collecting.
			if (macs.Contains(ignoreMac))
			{
				int index = macs.IndexOf(ignoreMac);
				names.RemoveAt(index);
				macs.RemoveAt(index);
			}

			// Add in custom information.
			bool isCustomUsed = false;
			mTextMac.Text = getMac(REGISTRY_VALUE_MAC);
			// An exact string match puts the configured adapter first. The stored text must use
			// the same separator form as the WMI value to match.
			if (macs.Contains(mTextMac.Text))
			{
				// Configured MAC/NIC selected; Reorder so that it is first entry
				int index = macs.IndexOf(mTextMac.Text);
				mGridInfo.Rows.Add(names[index], macs[index]);
				names.RemoveAt(index);
				macs.RemoveAt(index);
			}
			else if (validateMac(mTextMac.Text))
			{
				// Custom MAC selected;
				mGridInfo.Rows.Add(CUSTOM_INTERFACE, mTextMac.Text);
				// A valid stored address that matches no adapter becomes the custom row, placed
				// first, and seeds mCustomMac.
				isCustomUsed = true;
				mCustomMac = mTextMac.Text;
			}

			// Add a row for each possible choice.
			for (int i = 0; i < names.Count; i++)
			{
				mGridInfo.Rows.Add(names[i], macs[i]);
			}

			// If the custom MAC is not selected, add its row last.
			if (!isCustomUsed)
			{
				// Otherwise the custom row goes last, showing the saved custom value or the
				// placeholder.
				mCustomMac = getMac(REGISTRY_VALUE_CUSTOM_MAC);
				if (String.IsNullOrEmpty(mCustomMac))
				{
					mCustomMac = CUSTOM_MAC;
				}
				mGridInfo.Rows.Add(CUSTOM_INTERFACE, mCustomMac);
			}
		}

		/// <summary>
		/// Grows or shrinks the form so every row fits; the grid is anchored top and bottom, so it
		/// follows. For example, with a 23-pixel header and 18-pixel rows in a 131-pixel grid,
		/// 108/18 gives 6 visible rows. With 4 rows that is -2 extra rows, or -36 pixels. The extra
		/// pixel count is 108%18-2 = -2, adding 2, so the form shrinks by 34.
		/// </summary>
		private void resize()
		{
			// The Visible Row Count defaults to 10.
			// Make the Grid big enough to fit the rows.
			int visibleRowCount = Utils.GetVisibleRowCount(this.mGridInfo);
			int extraRowCount = this.mGridInfo.Rows.Count - visibleRowCount;

			// Adjust the Height of the Form to fit them all.
			int heightAdjustment = -Utils.GetExtraPixelCount(this.mGridInfo);
			if (extraRowCount != 0)
			{
				heightAdjustment += extraRowCount * Utils.GetRowHeight(this.mGridInfo);
			}
			this.Height += heightAdjustment;

			Utils.ReduceSizeIfTooLarge(this);
	
			// Make sure that the Grid Height is set properly.
			this.mGridInfo.Update();
		}

		private void updateOkButton()
		{
			// Disable the OK button unless an interface is selected and its MAC is not the current one.
			if (this.mGridInfo.SelectedRows.Count == 0)
			{
				this.mButtonOk.Enabled = false;
			}
			else
			{
				// Cells[1] is the MAC column. Apply stays disabled when that value equals the
				// stored one. The "<Edit>" placeholder never matches, so it leaves Apply enabled.
				string rowMac = (
					this.mGridInfo.SelectedRows[0].Cells[1].Value.ToString().ToUpper()
				);
				this.mButtonOk.Enabled = (rowMac != this.mTextMac.Text);
			}
		}

		private void updateStatus()
		{
			if (this.mGridInfo.SelectedRows.Count == 0 ||
				this.mGridInfo.SelectedRows[0].Cells[0].Value.ToString() != CUSTOM_INTERFACE)
			{
				this.mStatus.Text = "";
			}
			else
			{
				this.mStatus.Text = "Click the MAC Address cell to edit the custom address.";
			}
		}

		private void mButtonOk_Click(object sender, EventArgs e)
		{
			if (this.mGridInfo.SelectedRows.Count == 0)
			{
				return;
			}

			this.mStatus.Text = "";
			// SetMac refuses an invalid address and returns a message. The custom value is still
			// saved afterwards whatever this result.
			string result = SetMac(this.mGridInfo.SelectedRows[0].Cells[1].Value.ToString());
			if (result != null)
			{
				this.mStatus.Text = result + ".";
			}

			setMac(this.mCustomMac, REGISTRY_VALUE_CUSTOM_MAC, true);

			this.mTextMac.Text = getMac(REGISTRY_VALUE_MAC);
			updateOkButton();
		}

		private void mButtonCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		private void mGridInfo_SelectionChanged(object sender, EventArgs e)
		{
			updateOkButton();
			updateStatus();
		}

		private void mGridInfo_CellClick(object sender, DataGridViewCellEventArgs e)
		{
			// A column header click reports row -1.
			if (e.RowIndex == -1)
			{
				return;
			}

			// EditMode is EditProgrammatically, so only the custom row ever enters edit mode.
			if (this.mGridInfo.Rows[e.RowIndex].Cells[0].Value.Equals(CUSTOM_INTERFACE)) {
				this.mGridInfo.BeginEdit(true);
			}
		}

		private void mGridInfo_CellEndEdit(object sender, DataGridViewCellEventArgs e)
		{
			string value = "";
			if (this.mGridInfo.Rows[e.RowIndex].Cells[1].Value != null) {
				value = this.mGridInfo.Rows[e.RowIndex].Cells[1].Value.ToString();
			}

			// Emptying the cell restores the placeholder. Any other text is upper-cased to match
			// the upper-cased stored value.
			if (this.mGridInfo.Rows[e.RowIndex].Cells[0].Value.Equals(CUSTOM_INTERFACE) &&
				String.IsNullOrEmpty(value))
			{
				// Missing value. Set it to the default.
				this.mGridInfo.Rows[e.RowIndex].Cells[1].Value = CUSTOM_MAC;
			}

			if (this.mGridInfo.Rows[e.RowIndex].Cells[1].Value.ToString() != CUSTOM_MAC)
			{
				// Force uppercase.
				this.mGridInfo.Rows[e.RowIndex].Cells[1].Value =
					this.mGridInfo.Rows[e.RowIndex].Cells[1].Value.ToString().ToUpper();
			}

			this.mCustomMac = this.mGridInfo.Rows[e.RowIndex].Cells[1].Value.ToString();

			updateOkButton();
		}

		private void mGridInfo_KeyDown(object sender, KeyEventArgs e)
		{
			// When the user hits 'ENTER' while the MAC address value
			// cell is visible, put the focus in the cell for editing.
			if (this.mGridInfo.Focused && e.KeyCode == Keys.Return) {
				if (this.mGridInfo.SelectedRows.Count > 0 &&
					this.mGridInfo.SelectedRows[0].Cells[0].Value.ToString() ==
						CUSTOM_INTERFACE)
				{
					// Select and edit the MAC address value cell.
					this.mGridInfo.SelectedRows[0].Cells[1].Selected = true;
					this.mGridInfo.BeginEdit(true);
				}

				// Make sure that the 'ENTER' key doesn't get passed along
				// for the default button handling.
				e.SuppressKeyPress = true;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// MultiSelect is false, so SelectedRows[0] is the only selected row. Scaling is by DPI
		/// against a 96-DPI base.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
			this.mGridInfo = new System.Windows.Forms.DataGridView();
			this.mGridName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.mGridMac = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.mLblMac = new System.Windows.Forms.Label();
			this.mTextMac = new System.Windows.Forms.TextBox();
			this.mButtonOk = new System.Windows.Forms.Button();
			this.mButtonCancel = new System.Windows.Forms.Button();
			this.mLblInfo = new System.Windows.Forms.Label();
			this.mStrip = new System.Windows.Forms.StatusStrip();
			this.mStatus = new System.Windows.Forms.ToolStripStatusLabel();
			((System.ComponentModel.ISupportInitialize)(this.mGridInfo)).BeginInit();
			this.mStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// mGridInfo
			// 
			this.mGridInfo.AllowUserToAddRows = false;
			this.mGridInfo.AllowUserToDeleteRows = false;
			this.mGridInfo.AllowUserToResizeRows = false;
			dataGridViewCellStyle2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(245)))), ((int)(((byte)(255)))));
			this.mGridInfo.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle2;
			this.mGridInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mGridInfo.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
			this.mGridInfo.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
			this.mGridInfo.BackgroundColor = System.Drawing.SystemColors.Window;
			this.mGridInfo.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.mGridInfo.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
			this.mGridInfo.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.mGridInfo.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.mGridName,
            this.mGridMac});
			this.mGridInfo.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
			this.mGridInfo.GridColor = System.Drawing.SystemColors.InactiveBorder;
			this.mGridInfo.Location = new System.Drawing.Point(17, 101);
			this.mGridInfo.MultiSelect = false;
			this.mGridInfo.Name = "mGridInfo";
			this.mGridInfo.RowHeadersVisible = false;
			this.mGridInfo.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.AutoSizeToDisplayedHeaders;
			this.mGridInfo.RowTemplate.Height = 18;
			this.mGridInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.mGridInfo.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.mGridInfo.Size = new System.Drawing.Size(360, 131);
			this.mGridInfo.StandardTab = true;
			this.mGridInfo.TabIndex = 0;
			this.mGridInfo.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.mGridInfo_CellClick);
			this.mGridInfo.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.mGridInfo_CellEndEdit);
			this.mGridInfo.SelectionChanged += new System.EventHandler(this.mGridInfo_SelectionChanged);
			this.mGridInfo.KeyDown += new System.Windows.Forms.KeyEventHandler(this.mGridInfo_KeyDown);
			// 
			// mGridName
			// 
			this.mGridName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.mGridName.HeaderText = "Interface";
			this.mGridName.MinimumWidth = 80;
			this.mGridName.Name = "mGridName";
			this.mGridName.ReadOnly = true;
			this.mGridName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			// 
			// mGridMac
			// 
			this.mGridMac.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.mGridMac.FillWeight = 50F;
			this.mGridMac.HeaderText = "MAC Address";
			this.mGridMac.MinimumWidth = 30;
			this.mGridMac.Name = "mGridMac";
			this.mGridMac.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			// 
			// mLblMac
			// 
			this.mLblMac.AutoSize = true;
			this.mLblMac.Location = new System.Drawing.Point(16, 66);
			this.mLblMac.Name = "mLblMac";
			this.mLblMac.Size = new System.Drawing.Size(119, 13);
			this.mLblMac.TabIndex = 2;
			this.mLblMac.Text = "Selected MAC Address:";
			// 
			// mTextMac
			// 
			this.mTextMac.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mTextMac.Location = new System.Drawing.Point(163, 62);
			this.mTextMac.Name = "mTextMac";
			this.mTextMac.ReadOnly = true;
			this.mTextMac.Size = new System.Drawing.Size(214, 21);
			this.mTextMac.TabIndex = 3;
			this.mTextMac.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// mButtonOk
			// 
			this.mButtonOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.mButtonOk.Location = new System.Drawing.Point(120, 246);
			this.mButtonOk.Name = "mButtonOk";
			this.mButtonOk.Size = new System.Drawing.Size(75, 23);
			this.mButtonOk.TabIndex = 1;
			this.mButtonOk.Text = "&Apply";
			this.mButtonOk.UseVisualStyleBackColor = true;
			this.mButtonOk.Click += new System.EventHandler(this.mButtonOk_Click);
			// 
			// mButtonCancel
			// 
			this.mButtonCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.mButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mButtonCancel.Location = new System.Drawing.Point(201, 246);
			this.mButtonCancel.Name = "mButtonCancel";
			this.mButtonCancel.Size = new System.Drawing.Size(75, 23);
			this.mButtonCancel.TabIndex = 2;
			this.mButtonCancel.Text = "&Close";
			this.mButtonCancel.UseVisualStyleBackColor = true;
			this.mButtonCancel.Click += new System.EventHandler(this.mButtonCancel_Click);
			// 
			// mLblInfo
			// 
			this.mLblInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.mLblInfo.Location = new System.Drawing.Point(17, 18);
			this.mLblInfo.Name = "mLblInfo";
			this.mLblInfo.Size = new System.Drawing.Size(360, 38);
			this.mLblInfo.TabIndex = 6;
			this.mLblInfo.Text = "Select the MAC address to use in the DHCP request for the Melteto VPN Client Vi" +
    "rtual Adapter IP address.";
			// 
			// mStrip
			// 
			this.mStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mStatus});
			this.mStrip.Location = new System.Drawing.Point(0, 282);
			this.mStrip.Name = "mStrip";
			this.mStrip.Size = new System.Drawing.Size(394, 22);
			this.mStrip.SizingGrip = false;
			this.mStrip.TabIndex = 7;
			this.mStrip.Text = "statusStrip1";
			// 
			// mStatus
			// 
			this.mStatus.Name = "mStatus";
			this.mStatus.Size = new System.Drawing.Size(0, 17);
			// 
			// MacSelector
			// 
			this.AcceptButton = this.mButtonOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.CancelButton = this.mButtonCancel;
			this.ClientSize = new System.Drawing.Size(394, 304);
			this.Controls.Add(this.mStrip);
			this.Controls.Add(this.mLblInfo);
			this.Controls.Add(this.mButtonCancel);
			this.Controls.Add(this.mButtonOk);
			this.Controls.Add(this.mTextMac);
			this.Controls.Add(this.mLblMac);
			this.Controls.Add(this.mGridInfo);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = global::sg_mac_selector.Properties.Resources.application;
			this.MaximizeBox = false;
			this.Name = "MacSelector";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "MAC Address for Virtual IP Request";
			((System.ComponentModel.ISupportInitialize)(this.mGridInfo)).EndInit();
			this.mStrip.ResumeLayout(false);
			this.mStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
