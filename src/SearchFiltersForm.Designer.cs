namespace Alledor
{
    partial class SearchFiltersForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SearchFiltersForm));
            this.toolBar = new Alledor.MouseActivatedToolStrip();
            this.editButton = new System.Windows.Forms.ToolStripButton();
            this.filterTree = new System.Windows.Forms.TreeView();
            this.statusLabel = new System.Windows.Forms.Label();
            this.toolBar.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolBar
            // 
            this.toolBar.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.editButton});
            resources.ApplyResources(this.toolBar, "toolBar");
            this.toolBar.Name = "toolBar";
            this.toolBar.TabStop = true;
            // 
            // editButton
            // 
            this.editButton.AutoToolTip = false;
            this.editButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            resources.ApplyResources(this.editButton, "editButton");
            this.editButton.Name = "editButton";
            // 
            // filterTree
            // 
            resources.ApplyResources(this.filterTree, "filterTree");
            this.filterTree.FullRowSelect = true;
            this.filterTree.Name = "filterTree";
            this.filterTree.ShowLines = false;
            // 
            // statusLabel
            // 
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.Name = "statusLabel";
            // 
            // SearchFiltersForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.filterTree);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.toolBar);
            this.Name = "SearchFiltersForm";
            this.toolBar.ResumeLayout(false);
            this.toolBar.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private MouseActivatedToolStrip toolBar;
        private System.Windows.Forms.ToolStripButton editButton;
        private System.Windows.Forms.TreeView filterTree;
        private System.Windows.Forms.Label statusLabel;
    }
}
