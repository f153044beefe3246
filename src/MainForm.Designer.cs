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
            this.checkBoxAutoStart = new System.Windows.Forms.CheckBox();
            this.buttonReboot = new System.Windows.Forms.Button();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.propertyGridState = new System.Windows.Forms.PropertyGrid();
            this.textBoxKKMPort = new System.Windows.Forms.TextBox();
            this.buttonLoadTables = new System.Windows.Forms.Button();
            this.comboBoxTables = new System.Windows.Forms.ComboBox();
            this.dataGridViewTable = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewTable)).BeginInit();
            this.SuspendLayout();
            // 
            // listBoxIKKM
            // 
            this.listBoxIKKM.Location = new System.Drawing.Point(12, 12);
            this.listBoxIKKM.Name = "listBoxIKKM";
            this.listBoxIKKM.Size = new System.Drawing.Size(760, 160);
            this.listBoxIKKM.TabIndex = 0;
            // 
            // checkBoxAutoStart
            // 
            this.checkBoxAutoStart.Location = new System.Drawing.Point(12, 182);
            this.checkBoxAutoStart.Name = "checkBoxAutoStart";
            this.checkBoxAutoStart.Size = new System.Drawing.Size(110, 24);
            this.checkBoxAutoStart.TabIndex = 1;
            this.checkBoxAutoStart.Text = "Автозапуск";
            // 
            // buttonReboot
            // 
            this.buttonReboot.Location = new System.Drawing.Point(130, 180);
            this.buttonReboot.Name = "buttonReboot";
            this.buttonReboot.Size = new System.Drawing.Size(150, 28);
            this.buttonReboot.TabIndex = 2;
            this.buttonReboot.Text = "Перезагрузить iKKM";
            this.buttonReboot.Click += new System.EventHandler(this.buttonReboot_Click);
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Location = new System.Drawing.Point(290, 180);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(150, 28);
            this.buttonUpdate.TabIndex = 3;
            this.buttonUpdate.Text = "Обновить iKKM";
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // propertyGridState
            // 
            this.propertyGridState.Location = new System.Drawing.Point(12, 216);
            this.propertyGridState.Name = "propertyGridState";
            this.propertyGridState.Size = new System.Drawing.Size(370, 330);
            this.propertyGridState.TabIndex = 4;
            // 
            // textBoxKKMPort
            // 
            this.textBoxKKMPort.Location = new System.Drawing.Point(400, 219);
            this.textBoxKKMPort.Name = "textBoxKKMPort";
            this.textBoxKKMPort.Size = new System.Drawing.Size(110, 20);
            this.textBoxKKMPort.TabIndex = 5;
            // 
            // buttonLoadTables
            // 
            this.buttonLoadTables.Location = new System.Drawing.Point(520, 216);
            this.buttonLoadTables.Name = "buttonLoadTables";
            this.buttonLoadTables.Size = new System.Drawing.Size(252, 28);
            this.buttonLoadTables.TabIndex = 6;
            this.buttonLoadTables.Text = "Загрузить таблицы из ККМ";
            this.buttonLoadTables.Click += new System.EventHandler(this.buttonLoadTables_Click);
            // 
            // comboBoxTables
            // 
            this.comboBoxTables.DisplayMember = "Text";
            this.comboBoxTables.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTables.Location = new System.Drawing.Point(400, 252);
            this.comboBoxTables.Name = "comboBoxTables";
            this.comboBoxTables.Size = new System.Drawing.Size(372, 21);
            this.comboBoxTables.TabIndex = 7;
            this.comboBoxTables.ValueMember = "Value";
            this.comboBoxTables.SelectedIndexChanged += new System.EventHandler(this.comboBoxTables_SelectedIndexChanged);
            // 
            // dataGridViewTable
            // 
            this.dataGridViewTable.Location = new System.Drawing.Point(400, 282);
            this.dataGridViewTable.Name = "dataGridViewTable";
            this.dataGridViewTable.Size = new System.Drawing.Size(372, 264);
            this.dataGridViewTable.TabIndex = 8;
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(784, 558);
            this.Controls.Add(this.listBoxIKKM);
            this.Controls.Add(this.checkBoxAutoStart);
            this.Controls.Add(this.buttonReboot);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.propertyGridState);
            this.Controls.Add(this.textBoxKKMPort);
            this.Controls.Add(this.buttonLoadTables);
            this.Controls.Add(this.comboBoxTables);
            this.Controls.Add(this.dataGridViewTable);
            this.Name = "MainForm";
            this.Text = "COM2IKKM";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewTable)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ListBox listBoxIKKM;
        private System.Windows.Forms.CheckBox checkBoxAutoStart;
        private System.Windows.Forms.Button buttonReboot;
        private System.Windows.Forms.Button buttonUpdate;
        private System.Windows.Forms.PropertyGrid propertyGridState;
        private System.Windows.Forms.TextBox textBoxKKMPort;
        private System.Windows.Forms.Button buttonLoadTables;
        private System.Windows.Forms.ComboBox comboBoxTables;
        private System.Windows.Forms.DataGridView dataGridViewTable;
    }
}
