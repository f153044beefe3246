namespace COM2IKKM
{
    partial class MainForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.listBoxIKKM = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // listBoxIKKM
            // 
            this.listBoxIKKM.Location = new System.Drawing.Point(12, 12);
            this.listBoxIKKM.Name = "listBoxIKKM";
            this.listBoxIKKM.Size = new System.Drawing.Size(760, 160);
            this.listBoxIKKM.TabIndex = 0;
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(784, 184);
            this.Controls.Add(this.listBoxIKKM);
            this.Name = "MainForm";
            this.Text = "COM2IKKM";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.ListBox listBoxIKKM;
    }
}
