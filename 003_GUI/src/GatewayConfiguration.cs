using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Permissions;

namespace GUI
{
	/// <summary>
	/// This class displays the configuration as a data tree where Nodes
	/// with no further children display properties of elments.
	/// </summary>
	public class GatewayConfiguration : Form
	{
		/// <summary>
		/// The one open window, or null when none is open; set by ShowGatewayConfiguration and
		/// cleared in the closing handler.
		/// </summary>
		private static GatewayConfiguration mInstance;
		/// <summary>
		/// Regular-weight copy of the tree's bold font, used for property nodes; the form creates
		/// it and disposes it.
		/// </summary>
		private Font mRegularFont;

		private const int WM_ERASEBKGND = 0x0014;

		#region WINDOWS FORM DESIGNER GENERATED CODE **********************

		// Required designer variable.
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button mButtonClose;
		private System.Windows.Forms.TreeView mTreeConfiguration;
		private System.Windows.Forms.ToolTip mToolTip;
		private System.Windows.Forms.Button mButtonExpand;
		private System.Windows.Forms.Button mButtonCollapse;

		/// <summary>
		/// Get rid of any resources we allocated.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null ) {
				components.Dispose();
            }
			base.Dispose( disposing );
			// The designer's components container does not own this font, so it has to be disposed
			// separately here.
			if( disposing && mRegularFont != null ) {
				mRegularFont.Dispose();
			}
		}

		/// <summary>
		/// Required method for designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.mButtonClose = new System.Windows.Forms.Button();
            this.mTreeConfiguration = new System.Windows.Forms.TreeView();
            this.mToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.mButtonExpand = new System.Windows.Forms.Button();
            this.mButtonCollapse = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // mButtonClose
            // 
            this.mButtonClose.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.mButtonClose.BackColor = System.Drawing.SystemColors.Control;
            this.mButtonClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.mButtonClose.Location = new System.Drawing.Point(133, 368);
            this.mButtonClose.Name = "mButtonClose";
            this.mButtonClose.Size = new System.Drawing.Size(49, 23);
            this.mButtonClose.TabIndex = 0;
            this.mButtonClose.Text = "Clos&e";
            this.mButtonClose.UseVisualStyleBackColor = true;
            this.mButtonClose.Click += new System.EventHandler(this.mButtonClose_Click);
            // 
            // mTreeConfiguration
            // 
            this.mTreeConfiguration.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mTreeConfiguration.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mTreeConfiguration.HideSelection = false;
            this.mTreeConfiguration.Indent = 15;
            this.mTreeConfiguration.Location = new System.Drawing.Point(4, 28);
            this.mTreeConfiguration.Name = "mTreeConfiguration";
            this.mTreeConfiguration.ShowLines = false;
            this.mTreeConfiguration.ShowNodeToolTips = true;
            this.mTreeConfiguration.Size = new System.Drawing.Size(306, 332);
            this.mTreeConfiguration.TabIndex = 1;
            // 
            // mButtonExpand
            // 
            this.mButtonExpand.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.mButtonExpand.FlatAppearance.BorderSize = 0;
            this.mButtonExpand.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.mButtonExpand.Location = new System.Drawing.Point(4, 6);
            this.mButtonExpand.Margin = new System.Windows.Forms.Padding(0);
            this.mButtonExpand.Name = "mButtonExpand";
            this.mButtonExpand.Size = new System.Drawing.Size(16, 16);
            this.mButtonExpand.TabIndex = 6;
            this.mToolTip.SetToolTip(this.mButtonExpand, "Expand All");
            this.mButtonExpand.UseVisualStyleBackColor = true;
            this.mButtonExpand.Click += new System.EventHandler(this.mButtonExpand_Click);
            // 
            // mButtonCollapse
            // 
            this.mButtonCollapse.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.mButtonCollapse.FlatAppearance.BorderSize = 0;
            this.mButtonCollapse.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.mButtonCollapse.Location = new System.Drawing.Point(24, 6);
            this.mButtonCollapse.Margin = new System.Windows.Forms.Padding(0);
            this.mButtonCollapse.Name = "mButtonCollapse";
            this.mButtonCollapse.Size = new System.Drawing.Size(16, 16);
            this.mButtonCollapse.TabIndex = 7;
            this.mToolTip.SetToolTip(this.mButtonCollapse, "Collapse All");
            this.mButtonCollapse.UseVisualStyleBackColor = true;
            this.mButtonCollapse.Click += new System.EventHandler(this.mButtonCollapse_Click);
            // 
            // GatewayConfiguration
            // 
            this.AcceptButton = this.mButtonClose;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.mButtonClose;
            this.ClientSize = new System.Drawing.Size(314, 398);
            this.Controls.Add(this.mButtonCollapse);
            this.Controls.Add(this.mButtonExpand);
            this.Controls.Add(this.mTreeConfiguration);
            this.Controls.Add(this.mButtonClose);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = MainResources.application;
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(294, 425);
            this.Name = "GatewayConfiguration";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Configuration";
            this.ResumeLayout(false);
        }
        #endregion
        #region Construction and Destruction

		private GatewayConfiguration()
		{
            InitializeComponent();

            ContextMenu contextMenu = new ContextMenu();
			MenuItem menuExpand = new MenuItem();
			MenuItem menuDash = new MenuItem();
			MenuItem menuCollapse = new MenuItem();
			contextMenu.MenuItems.AddRange(new MenuItem[] { menuExpand,
                                                            menuDash,
                                                            menuCollapse});
			mTreeConfiguration.ContextMenu = contextMenu;

			// Gives each menu item its position in order: Expand at 0, the separator at 1,
			// Collapse at 2.
			int menuPos = 0;

			// The scale factor lets the button icons be sized for the current display's DPI.
			SizeF scaleFactor = General.Utils.GetScaleFactor(this);

			mButtonExpand.BackgroundImage = General.Utils.GetImageFromIcon(MainResources.expand, GuiDefs.ICON_SIZE, scaleFactor);
			menuExpand.Index = menuPos++;
			menuExpand.Text = "&Expand All";
			menuExpand.Click += new EventHandler(menuItemExpandAll_Click);
			menuExpand.Enabled = true;

			menuDash.Index = menuPos++;
			// A MenuItem whose text is "-" is drawn as a separator line.
			menuDash.Text = "-";

			mButtonCollapse.BackgroundImage = General.Utils.GetImageFromIcon(MainResources.collapse, GuiDefs.ICON_SIZE, scaleFactor);
			menuCollapse.Index = menuPos++;
			menuCollapse.Text = "&Collapse All";
			menuCollapse.Click += new EventHandler(menuItemCollapseAll_Click);
			menuCollapse.Enabled = true;


			mRegularFont = new Font(mTreeConfiguration.Font, FontStyle.Regular);

			FormClosing += new FormClosingEventHandler(GatewayConfiguration_FormClosing);
		}
		#endregion
		#region WndProc
		[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.UnmanagedCode)]
		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WM_ERASEBKGND)
			{
				// This prevents the background being reset and cuasing unwanted refresh
				// http://stackoverflow.com/questions/4436726/winforms-refresh-blocking
				m.Result = (IntPtr)1;
				return;
			}

			base.WndProc(ref m);
		}

        #endregion
        #region Window callbacks

        /// <summary>
        /// A non-modal form closed this way is disposed and cannot be shown again, so clearing the
        /// static reference makes the next ShowGatewayConfiguration build a fresh one.
        /// </summary>
        private void GatewayConfiguration_FormClosing(object sender, FormClosingEventArgs e)
		{
			mTreeConfiguration.Nodes.Clear();
			mInstance = null;
		}
        #endregion
        #region Configuration building

        public static void ShowGatewayConfiguration(string pGateway, string pConfiguration)
		{
			// An open window is reused, so a second call replaces its title and content instead of
			// opening another.
			if (mInstance == null)
			{
				mInstance = new GatewayConfiguration();
            }

            mInstance.Text = pGateway + " Configuration";

			mInstance.buildConfiguration(pConfiguration);

			// Restores a minimized window before bringing it to the front.
			mInstance.WindowState = FormWindowState.Normal;
			mInstance.Show();
			mInstance.Activate();			
		}

		public static void CloseGatewayConfiguration()
		{
			// Does nothing when no window is open.
			if (mInstance != null)
				mInstance.Close();
		}
        
        private void buildConfiguration(string pConfiguration)
        {
			// BeginUpdate and EndUpdate keep the tree from repainting once per added node.
			mTreeConfiguration.BeginUpdate();
			mTreeConfiguration.Nodes.Clear();

			// RemoveEmptyEntries drops the empty piece in front of a leading "<element>" and any
			// pieces between adjacent markers.
			string[] lines = pConfiguration.Split(new string[] { "<element>" }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string s in lines)
			{
				string[] line = s.Split(new string[] { "<parameter>"}, StringSplitOptions.RemoveEmptyEntries);
				// The first piece is the element name and keeps the tree's bold font.
				TreeNode node = new TreeNode(line[0]);
				mTreeConfiguration.Nodes.Add(node);

				for (int i = 1; i < line.Length; i++)
				{
					TreeNode child = new TreeNode(line[i]);
					// Without this, property nodes would inherit the tree's bold font.
					child.NodeFont = mRegularFont;
					node.Nodes.Add(child);
				}				
			}
			mTreeConfiguration.EndUpdate();
        }
        #endregion
        #region Configuration expansion

        private void mButtonClose_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void menuItemExpandAll_Click(Object pSender, EventArgs pArgs)
		{
			mTreeConfiguration.ExpandAll();
		}

		private void menuItemCollapseAll_Click(Object pSender, EventArgs pArgs)
		{
			mTreeConfiguration.CollapseAll();
		}

		/// <summary>
		/// Does the same as the context menu's Expand All item.
		/// </summary>
		private void mButtonExpand_Click(object sender, EventArgs e)
		{
			mTreeConfiguration.ExpandAll();
		}

		/// <summary>
		/// Does the same as the context menu's Collapse All item.
		/// </summary>
		private void mButtonCollapse_Click(object sender, EventArgs e)
		{
			mTreeConfiguration.CollapseAll();
        }
        #endregion
    }
}
