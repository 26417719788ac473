namespace Alledor
{
    partial class DirectoryFiltersForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DirectoryFiltersForm));
            this.directoryTree = new System.Windows.Forms.TreeView();
            this.statusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // directoryTree
            // 
            resources.ApplyResources(this.directoryTree, "directoryTree");
            this.directoryTree.FullRowSelect = true;
            this.directoryTree.HideSelection = false;
            this.directoryTree.Name = "directoryTree";
            // 
            // statusLabel
            // 
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.Name = "statusLabel";
            // 
            // DirectoryFiltersForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.directoryTree);
            this.Controls.Add(this.statusLabel);
            this.Name = "DirectoryFiltersForm";
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.TreeView directoryTree;
        private System.Windows.Forms.Label statusLabel;
    }
}
