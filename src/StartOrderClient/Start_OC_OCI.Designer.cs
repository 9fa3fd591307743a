namespace StartOrderClient
{
    partial class Start_OC_OCI
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Start_OC_OCI));
            this.label_Status = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.progressBar2 = new System.Windows.Forms.ProgressBar();
            this.bwMainTaskLoop = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // label_Status
            // 
            this.label_Status.AutoSize = true;
            this.label_Status.Location = new System.Drawing.Point(12, 39);
            this.label_Status.Name = "label_Status";
            this.label_Status.Size = new System.Drawing.Size(44, 13);
            this.label_Status.TabIndex = 0;
            this.label_Status.Text = "Initialize";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 12);
            this.progressBar1.MarqueeAnimationSpeed = 10000;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(671, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // progressBar2
            // 
            this.progressBar2.Location = new System.Drawing.Point(583, 41);
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Size = new System.Drawing.Size(100, 10);
            this.progressBar2.TabIndex = 1;
            // 
            // bwMainTaskLoop
            // 
            this.bwMainTaskLoop.WorkerReportsProgress = true;
            this.bwMainTaskLoop.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwMainTaskLoop_DoWork);
            this.bwMainTaskLoop.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.bwMainTaskLoop_ProgressChanged);
            this.bwMainTaskLoop.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwMainTaskLoop_RunWorkerCompleted);
            // 
            // Start_OC_OCI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(695, 61);
            this.Controls.Add(this.progressBar2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label_Status);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Start_OC_OCI";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "POS OrderClient Component Check";
            this.Load += new System.EventHandler(this.Start_OC_OCI_Load);
            this.Shown += new System.EventHandler(this.Start_OC_OCI_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label_Status;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.ProgressBar progressBar2;
        private System.ComponentModel.BackgroundWorker bwMainTaskLoop;
    }
}
