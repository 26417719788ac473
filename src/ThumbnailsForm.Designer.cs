namespace Alledor {
    partial class ThumbnailsForm {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ThumbnailsForm));
            this.listView = new ThumbnailsListView();
            this.statusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // listView
            // 
            resources.ApplyResources(this.listView, "listView");
            this.listView.Name = "listView";
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.ItemActivate += new System.EventHandler<PositionEventArgs>(this.Play);
            // 
            // statusLabel
            // 
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.Name = "statusLabel";
            // 
            // ThumbnailsForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.listView);
            this.Controls.Add(this.statusLabel);
            this.Name = "ThumbnailsForm";
            this.ResumeLayout(false);
        }

        private ThumbnailsListView listView;
        private System.Windows.Forms.Label statusLabel;
    }
}
