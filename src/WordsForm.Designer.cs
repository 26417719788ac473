using System.Windows.Forms;

namespace Alledor
{
	partial class WordsForm
	{
		private System.ComponentModel.IContainer components = null!;

		private Panel panel;
		private CountListBox wordList;
		private Label statusLabel;
		private SingleLineLabel header;
		private MouseActivatedToolStrip toolBar;
		private ToolStripButton stopUpdateButton;
		private ToolStripLabel searchLabel;
		private StretchComboBox searchText;
		private ContextMenuStrip contextMenu;
		private ToolStripMenuItem copyMenuItem;
		private ContextMenuStrip headerContextMenu;
		private ToolStripMenuItem editMenuItem;

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}

				if (updatingTask is not null && updatingTask.IsCompleted)
				{
					updatingTask.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region コンポーネント デザイナーで生成されたコード

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WordsForm));
			this.panel = new System.Windows.Forms.Panel();
			this.wordList = new CountListBox();
			this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.copyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.statusLabel = new System.Windows.Forms.Label();
			this.header = new SingleLineLabel();
			this.toolBar = new MouseActivatedToolStrip();
			this.searchLabel = new System.Windows.Forms.ToolStripLabel();
			this.searchText = new StretchComboBox();
			this.stopUpdateButton = new System.Windows.Forms.ToolStripButton();
			this.headerContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.editMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.panel.SuspendLayout();
			this.contextMenu.SuspendLayout();
			this.toolBar.SuspendLayout();
			this.headerContextMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel
			// 
			this.panel.BackColor = System.Drawing.SystemColors.AppWorkspace;
			this.panel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel.Controls.Add(this.wordList);
			this.panel.Controls.Add(this.statusLabel);
			this.panel.Controls.Add(this.header);
			resources.ApplyResources(this.panel, "panel");
			this.panel.Name = "panel";
			// 
			// wordList
			// 
			this.wordList.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.wordList.ContextMenuStrip = this.contextMenu;
			resources.ApplyResources(this.wordList, "wordList");
			this.wordList.Name = "wordList";
			// 
			// contextMenu
			// 
			this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyMenuItem});
			this.contextMenu.Name = "contextMenu";
			resources.ApplyResources(this.contextMenu, "contextMenu");
			this.contextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.ContextMenu_Opening);
			// 
			// copyMenuItem
			// 
			this.copyMenuItem.Name = "copyMenuItem";
			resources.ApplyResources(this.copyMenuItem, "copyMenuItem");
			// 
			// statusLabel
			// 
			this.statusLabel.BackColor = System.Drawing.SystemColors.Control;
			resources.ApplyResources(this.statusLabel, "statusLabel");
			this.statusLabel.Name = "statusLabel";
			// 
			// header
			// 
			this.header.AutoEllipsis = true;
			this.header.BackColor = System.Drawing.SystemColors.Window;
			resources.ApplyResources(this.header, "header");
			this.header.Name = "header";
			// 
			// toolBar
			// 
			this.toolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.searchLabel,
            this.searchText,
            this.stopUpdateButton});
			resources.ApplyResources(this.toolBar, "toolBar");
			this.toolBar.Name = "toolBar";
			this.toolBar.TabStop = true;
			// 
			// searchLabel
			// 
			this.searchLabel.Name = "searchLabel";
			resources.ApplyResources(this.searchLabel, "searchLabel");
			// 
			// searchText
			// 
			this.searchText.Name = "searchText";
			resources.ApplyResources(this.searchText, "searchText");
			// 
			// stopUpdateButton
			// 
			this.stopUpdateButton.CheckOnClick = true;
			this.stopUpdateButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			resources.ApplyResources(this.stopUpdateButton, "stopUpdateButton");
			this.stopUpdateButton.Name = "stopUpdateButton";
			// 
			// headerContextMenu
			// 
			this.headerContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.editMenuItem});
			this.headerContextMenu.Name = "headerContextMenu";
			resources.ApplyResources(this.headerContextMenu, "headerContextMenu");
			// 
			// editMenuItem
			// 
			this.editMenuItem.Name = "editMenuItem";
			resources.ApplyResources(this.editMenuItem, "editMenuItem");
			// 
			// WordsForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.panel);
			this.Controls.Add(this.toolBar);
			this.Name = "WordsForm";
			this.panel.ResumeLayout(false);
			this.contextMenu.ResumeLayout(false);
			this.toolBar.ResumeLayout(false);
			this.toolBar.PerformLayout();
			this.headerContextMenu.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

	}
}
