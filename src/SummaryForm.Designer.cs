namespace Alledor
{
    partial class SummaryForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SummaryForm));
            this.summaryTree = new System.Windows.Forms.TreeView();
            this.statusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // summaryTree
            // 
            resources.ApplyResources(this.summaryTree, "summaryTree");
            this.summaryTree.FullRowSelect = true;
            this.summaryTree.HideSelection = false;
            this.summaryTree.Name = "summaryTree";
            // 
            // statusLabel
            // 
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.Name = "statusLabel";
            // 
            // SummaryForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.summaryTree);
            this.Controls.Add(this.statusLabel);
            this.Name = "SummaryForm";
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.TreeView summaryTree;
        private System.Windows.Forms.Label statusLabel;
    }
}
