/*
 * Unlike the other dialogs, OK has no DialogResult of its own. Its click handler first records the
 * edition in the public sqlEdice field and then sets DialogResult, which closes the form.
 */
using System;
using System.Windows.Forms;

namespace Instalace
{
    /// <summary>
    /// Chooses the SQL Server edition to install. sqlEdice stays None unless OK is pressed.
    /// </summary>
    public class FormVyberSql : Form
    {
        public SqlEdiceEnum sqlEdice = SqlEdiceEnum.None;

        private RadioButton radioSql2019x64;
        private Button buttonOk;
        private Button buttonStorno;

        public FormVyberSql()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.radioSql2019x64 = new RadioButton();
            this.buttonOk = new Button();
            this.buttonStorno = new Button();
            this.SuspendLayout();
            // 
            // radioSql2019x64
            // 
            this.radioSql2019x64.AutoSize = true;
            this.radioSql2019x64.Checked = true;
            this.radioSql2019x64.Location = new System.Drawing.Point(12, 12);
            this.radioSql2019x64.Name = "radioSql2019x64";
            this.radioSql2019x64.TabIndex = 0;
            this.radioSql2019x64.TabStop = true;
            this.radioSql2019x64.Text = "SQL Server 2019 Express, 64bit";
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(116, 44);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.TabIndex = 1;
            this.buttonOk.Text = "OK";
            this.buttonOk.Click += new EventHandler(this.buttonOk_Click);
            // 
            // buttonStorno
            // 
            this.buttonStorno.DialogResult = DialogResult.Cancel;
            this.buttonStorno.Location = new System.Drawing.Point(197, 44);
            this.buttonStorno.Name = "buttonStorno";
            this.buttonStorno.TabIndex = 2;
            this.buttonStorno.Text = "Storno";
            // 
            // FormVyberSql
            // 
            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonStorno;
            this.ClientSize = new System.Drawing.Size(284, 80);
            this.Controls.Add(this.radioSql2019x64);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonStorno);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "FormVyberSql";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Výběr SQL Serveru";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            if (this.radioSql2019x64.Checked)
            {
                // If no radio is checked, sqlEdice stays None even after OK.
                this.sqlEdice = SqlEdiceEnum.SQL2019_64;
            }
            this.DialogResult = DialogResult.OK;
        }
    }
}
