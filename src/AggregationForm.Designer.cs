namespace Alledor
{
    partial class AggregationForm
    {
        /// <summary> 
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panel;
        private MouseActivatedToolStrip toolBar;
        private System.Windows.Forms.ToolStripLabel searchLabel;
        private StretchTextBox searchText;
        private System.Windows.Forms.ContextMenuStrip contextMenu;
        private System.Windows.Forms.ToolStripMenuItem editMenuItem;
        private System.Windows.Forms.ToolStripSeparator separator;
        private System.Windows.Forms.ToolStripMenuItem autoSizeColumnsMenuItem;

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary> 
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AggregationForm));
            this.panel = new System.Windows.Forms.Panel();
            this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.editMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.separator = new System.Windows.Forms.ToolStripSeparator();
            this.autoSizeColumnsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolBar = new Alledor.MouseActivatedToolStrip();
            this.searchLabel = new System.Windows.Forms.ToolStripLabel();
            this.searchText = new Alledor.StretchTextBox();
            this.contextMenu.SuspendLayout();
            this.toolBar.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel
            // 
            resources.ApplyResources(this.panel, "panel");
            this.panel.BackColor = System.Drawing.SystemColors.AppWorkspace;
            this.panel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel.Name = "panel";
            // 
            // contextMenu
            // 
            this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.editMenuItem,
            this.separator,
            this.autoSizeColumnsMenuItem});
            this.contextMenu.Name = "contextMenu";
            resources.ApplyResources(this.contextMenu, "contextMenu");
            // 
            // editMenuItem
            // 
            this.editMenuItem.Name = "editMenuItem";
            resources.ApplyResources(this.editMenuItem, "editMenuItem");
            // 
            // separator
            // 
            this.separator.Name = "separator";
            resources.ApplyResources(this.separator, "separator");
            // 
            // autoSizeColumnsMenuItem
            // 
            this.autoSizeColumnsMenuItem.CheckOnClick = true;
            this.autoSizeColumnsMenuItem.Name = "autoSizeColumnsMenuItem";
            resources.ApplyResources(this.autoSizeColumnsMenuItem, "autoSizeColumnsMenuItem");
            // 
            // toolBar
            // 
            this.toolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.searchLabel,
            this.searchText});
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
            // AggregationForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel);
            this.Controls.Add(this.toolBar);
            this.Name = "AggregationForm";
            this.contextMenu.ResumeLayout(false);
            this.toolBar.ResumeLayout(false);
            this.toolBar.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
