namespace Alledor
{
    partial class MediaForm
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MediaForm));
            this.cellContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.playMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.editMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.metadataUpdateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.thumbnailsUpdateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.renameMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.copyMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.moveMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.menuSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.openDirectoryMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolBar = new MouseActivatedToolStrip();
            this.searchLabel = new System.Windows.Forms.ToolStripLabel();
            this.searchText = new StretchComboBox();
            this.caseSensitiveButton = new System.Windows.Forms.ToolStripButton();
            this.clipboardSearchButton = new System.Windows.Forms.ToolStripButton();
            this.statusBar = new UnfocusedStatusStrip();
            this.itemCountLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.itemInfoLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.progressBar = new ToolStripTextProgressBar();
            this.singlelineButton = new System.Windows.Forms.RadioButton();
            this.multilineButton = new System.Windows.Forms.RadioButton();
            this.dataGridView = new MediaDataGridView();
            this.statusLabel = new System.Windows.Forms.LinkLabel();
            this.cellContextMenu.SuspendLayout();
            this.toolBar.SuspendLayout();
            this.statusBar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // cellContextMenu
            // 
            this.cellContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.playMenuItem,
            this.editMenuItem,
            this.metadataUpdateMenuItem,
            this.thumbnailsUpdateMenuItem,
            this.menuSeparator1,
            this.renameMenuItem,
            this.copyMenuItem,
            this.moveMenuItem,
            this.deleteMenuItem,
            this.menuSeparator2,
            this.openDirectoryMenuItem});
            this.cellContextMenu.Name = "contextMenu";
            resources.ApplyResources(this.cellContextMenu, "cellContextMenu");
            this.cellContextMenu.Closed += new System.Windows.Forms.ToolStripDropDownClosedEventHandler(this.ContextMenu_Closed);
            this.cellContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.ContextMenu_Opening);
            // 
            // playMenuItem
            // 
            this.playMenuItem.Name = "playMenuItem";
            resources.ApplyResources(this.playMenuItem, "playMenuItem");
            // 
            // editMenuItem
            // 
            this.editMenuItem.Name = "editMenuItem";
            resources.ApplyResources(this.editMenuItem, "editMenuItem");
            // 
            // metadataUpdateMenuItem
            // 
            this.metadataUpdateMenuItem.Name = "metadataUpdateMenuItem";
            resources.ApplyResources(this.metadataUpdateMenuItem, "metadataUpdateMenuItem");
            // 
            // thumbnailsUpdateMenuItem
            // 
            this.thumbnailsUpdateMenuItem.Name = "thumbnailsUpdateMenuItem";
            resources.ApplyResources(this.thumbnailsUpdateMenuItem, "thumbnailsUpdateMenuItem");
            // 
            // menuSeparator1
            // 
            this.menuSeparator1.Name = "menuSeparator1";
            resources.ApplyResources(this.menuSeparator1, "menuSeparator1");
            // 
            // renameMenuItem
            // 
            this.renameMenuItem.Name = "renameMenuItem";
            resources.ApplyResources(this.renameMenuItem, "renameMenuItem");
            // 
            // copyMenuItem
            // 
            this.copyMenuItem.Name = "copyMenuItem";
            resources.ApplyResources(this.copyMenuItem, "copyMenuItem");
            // 
            // moveMenuItem
            // 
            this.moveMenuItem.Name = "moveMenuItem";
            resources.ApplyResources(this.moveMenuItem, "moveMenuItem");
            // 
            // deleteMenuItem
            // 
            this.deleteMenuItem.Name = "deleteMenuItem";
            resources.ApplyResources(this.deleteMenuItem, "deleteMenuItem");
            // 
            // menuSeparator2
            // 
            this.menuSeparator2.Name = "menuSeparator2";
            resources.ApplyResources(this.menuSeparator2, "menuSeparator2");
            // 
            // openDirectoryMenuItem
            // 
            this.openDirectoryMenuItem.Name = "openDirectoryMenuItem";
            resources.ApplyResources(this.openDirectoryMenuItem, "openDirectoryMenuItem");
            // 
            // toolBar
            // 
            this.toolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.searchLabel,
            this.searchText,
            this.caseSensitiveButton,
            this.clipboardSearchButton});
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
            // caseSensitiveButton
            // 
            this.caseSensitiveButton.CheckOnClick = true;
            this.caseSensitiveButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            resources.ApplyResources(this.caseSensitiveButton, "caseSensitiveButton");
            this.caseSensitiveButton.Name = "caseSensitiveButton";
            // 
            // clipboardSearchButton
            // 
            this.clipboardSearchButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.clipboardSearchButton.CheckOnClick = true;
            this.clipboardSearchButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            resources.ApplyResources(this.clipboardSearchButton, "clipboardSearchButton");
            this.clipboardSearchButton.Margin = new System.Windows.Forms.Padding(5, 1, 0, 2);
            this.clipboardSearchButton.Name = "clipboardSearchButton";
            // 
            // statusBar
            // 
            this.statusBar.CanOverflow = true;
            this.statusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.itemCountLabel,
            this.statusSeparator,
            this.itemInfoLabel,
            this.progressBar});
            this.statusBar.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            resources.ApplyResources(this.statusBar, "statusBar");
            this.statusBar.Name = "statusBar";
            this.statusBar.SizingGrip = false;
            this.statusBar.TabStop = true;
            // 
            // itemCountLabel
            // 
            this.itemCountLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.itemCountLabel.Name = "itemCountLabel";
            resources.ApplyResources(this.itemCountLabel, "itemCountLabel");
            // 
            // statusSeparator
            // 
            this.statusSeparator.Name = "statusSeparator";
            resources.ApplyResources(this.statusSeparator, "statusSeparator");
            // 
            // itemInfoLabel
            // 
            this.itemInfoLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.itemInfoLabel.Name = "itemInfoLabel";
            resources.ApplyResources(this.itemInfoLabel, "itemInfoLabel");
            // 
            // progressBar
            // 
            this.progressBar.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.progressBar.Maximum = 0;
            this.progressBar.Name = "progressBar";
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Step = 1;
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // singlelineButton
            // 
            resources.ApplyResources(this.singlelineButton, "singlelineButton");
            this.singlelineButton.Name = "singlelineButton";
            this.singlelineButton.UseVisualStyleBackColor = true;
            // 
            // multilineButton
            // 
            resources.ApplyResources(this.multilineButton, "multilineButton");
            this.multilineButton.Name = "multilineButton";
            this.multilineButton.UseVisualStyleBackColor = true;
            // 
            // dataGridView
            // 
            this.dataGridView.AllowUserToAddRows = false;
            this.dataGridView.AllowUserToDeleteRows = false;
            this.dataGridView.ContextMenuStrip = this.cellContextMenu;
            resources.ApplyResources(this.dataGridView, "dataGridView");
            this.dataGridView.Name = "dataGridView";
            this.dataGridView.ReadOnly = true;
            this.dataGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            // 
            // statusLabel
            // 
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.statusLabel.Name = "statusLabel";
            // 
            // MediaForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dataGridView);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.toolBar);
            this.Controls.Add(this.statusBar);
            this.Name = "MediaForm";
            this.cellContextMenu.ResumeLayout(false);
            this.toolBar.ResumeLayout(false);
            this.toolBar.PerformLayout();
            this.statusBar.ResumeLayout(false);
            this.statusBar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private MediaDataGridView dataGridView;
        private System.Windows.Forms.LinkLabel statusLabel;
        private System.Windows.Forms.ContextMenuStrip cellContextMenu;
        private System.Windows.Forms.ToolStripMenuItem playMenuItem;
        private System.Windows.Forms.ToolStripMenuItem editMenuItem;
        private System.Windows.Forms.ToolStripMenuItem metadataUpdateMenuItem;
        private System.Windows.Forms.ToolStripMenuItem thumbnailsUpdateMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuSeparator1;
        private System.Windows.Forms.ToolStripMenuItem renameMenuItem;
        private System.Windows.Forms.ToolStripMenuItem copyMenuItem;
        private System.Windows.Forms.ToolStripMenuItem moveMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuSeparator2;
        private System.Windows.Forms.ToolStripMenuItem openDirectoryMenuItem;
        private UnfocusedStatusStrip statusBar;
        private System.Windows.Forms.ToolStripStatusLabel itemCountLabel;
        private System.Windows.Forms.ToolStripSeparator statusSeparator;
        private System.Windows.Forms.ToolStripStatusLabel itemInfoLabel;
        private ToolStripTextProgressBar progressBar;
        private System.Windows.Forms.RadioButton singlelineButton;
        private System.Windows.Forms.RadioButton multilineButton;
        private MouseActivatedToolStrip toolBar;
        private System.Windows.Forms.ToolStripLabel searchLabel;
        private StretchComboBox searchText;
        private System.Windows.Forms.ToolStripButton caseSensitiveButton;
        private System.Windows.Forms.ToolStripButton clipboardSearchButton;
    }
}
