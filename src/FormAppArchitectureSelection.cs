/*
 * Modal dialog that the caller reads through SelectedArchitecture after it closes; OK and Cancel
 * close it through their DialogResult, so it has no click handlers.
 */
using System.Windows.Forms;

namespace Instalace
{
    /// <summary>
    /// Asks which build of the client application to install. OK / Cancel.
    /// </summary>
    public class FormAppArchitectureSelection : Form
    {
        private RadioButton radioX64;
        private RadioButton radioX86;
        private Button buttonOk;
        private Button buttonStorno;

        public FormAppArchitectureSelection()
        {
            InitializeComponent();
        }

        public string SelectedArchitecture
        {
            // Anything but a checked x86 radio returns Program.X64, which is the preset choice.
            get { return this.radioX86.Checked ? Program.X86 : Program.X64; }
        }

        private void InitializeComponent()
        {
            this.radioX64 = new RadioButton();
            this.radioX86 = new RadioButton();
            this.buttonOk = new Button();
            this.buttonStorno = new Button();
            this.SuspendLayout();
            // 
            // radioX64
            // 
            this.radioX64.AutoSize = true;
            this.radioX64.Checked = true;
            this.radioX64.Location = new System.Drawing.Point(12, 12);
            this.radioX64.Name = "radioX64";
            this.radioX64.TabIndex = 0;
            this.radioX64.TabStop = true;
            this.radioX64.Text = "64bitová aplikace (x64)";
            // 
            // radioX86
            // 
            this.radioX86.AutoSize = true;
            this.radioX86.Location = new System.Drawing.Point(12, 38);
            this.radioX86.Name = "radioX86";
            this.radioX86.TabIndex = 1;
            this.radioX86.Text = "32bitová aplikace (x86)";
            // 
            // buttonOk
            // 
            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new System.Drawing.Point(116, 70);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.TabIndex = 2;
            this.buttonOk.Text = "OK";
            // 
            // buttonStorno
            // 
            this.buttonStorno.DialogResult = DialogResult.Cancel;
            this.buttonStorno.Location = new System.Drawing.Point(197, 70);
            this.buttonStorno.Name = "buttonStorno";
            this.buttonStorno.TabIndex = 3;
            this.buttonStorno.Text = "Storno";
            // 
            // FormAppArchitectureSelection
            // 
            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonStorno;
            this.ClientSize = new System.Drawing.Size(284, 105);
            this.Controls.Add(this.radioX64);
            this.Controls.Add(this.radioX86);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonStorno);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "FormAppArchitectureSelection";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Výběr architektury aplikace";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
