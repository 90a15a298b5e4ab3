/*
 * Modal dialog prefilled with instance SQLEXPRESS and login sa. After it closes, the caller reads
 * the three fields through Nastaveni.
 */
using System.Windows.Forms;

namespace Instalace
{
    /// <summary>
    /// Instance name, login and sa password for the SQL Server installation. OK / Cancel.
    /// </summary>
    public class FormNastaveniSql : Form
    {
        private Label labelInstance;
        private Label labelLogin;
        private Label labelHeslo;
        private TextBox textBoxInstance;
        private TextBox textBoxLogin;
        private TextBox textBoxHeslo;
        private Button buttonOk;
        private Button buttonStorno;

        public FormNastaveniSql()
        {
            InitializeComponent();
        }

        public NastaveniSql Nastaveni
        {
            get
            {
                // Each read builds a new NastaveniSql from the texts as typed, so an empty field
                // gives an empty string.
                return new NastaveniSql { instance = this.textBoxInstance.Text, login = this.textBoxLogin.Text, heslo = this.textBoxHeslo.Text };
            }
        }

        private void InitializeComponent()
        {
            this.labelInstance = new Label();
            this.labelLogin = new Label();
            this.labelHeslo = new Label();
            this.textBoxInstance = new TextBox();
            this.textBoxLogin = new TextBox();
            this.textBoxHeslo = new TextBox();
            this.buttonOk = new Button();
            this.buttonStorno = new Button();
            this.SuspendLayout();
            // 
            // labelInstance
            // 
            this.labelInstance.AutoSize = true;
            this.labelInstance.Location = new System.Drawing.Point(12, 15);
            this.labelInstance.Name = "labelInstance";
            this.labelInstance.Text = "Název instance:";
            // 
            // textBoxInstance
            // 
            this.textBoxInstance.Location = new System.Drawing.Point(135, 12);
            this.textBoxInstance.Name = "textBoxInstance";
            this.textBoxInstance.Size = new System.Drawing.Size(150, 20);
            this.textBoxInstance.TabIndex = 0;
            this.textBoxInstance.Text = "SQLEXPRESS";
            // 
            // labelLogin
            // 
            this.labelLogin.AutoSize = true;
            this.labelLogin.Location = new System.Drawing.Point(12, 41);
            this.labelLogin.Name = "labelLogin";
            this.labelLogin.Text = "Přihlašovací jméno:";
            // 
            // textBoxLogin
            // 
            this.textBoxLogin.Location = new System.Drawing.Point(135, 38);
            this.textBoxLogin.Name = "textBoxLogin";
            this.textBoxLogin.Size = new System.Drawing.Size(150, 20);
            this.textBoxLogin.TabIndex = 1;
            this.textBoxLogin.Text = "sa";
            // 
            // labelHeslo
            // 
            this.labelHeslo.AutoSize = true;
            this.labelHeslo.Location = new System.Drawing.Point(12, 67);
            this.labelHeslo.Name = "labelHeslo";
            this.labelHeslo.Text = "Heslo:";
            // 
            // textBoxHeslo
            // 
            this.textBoxHeslo.Location = new System.Drawing.Point(135, 64);
            this.textBoxHeslo.Name = "textBoxHeslo";
            this.textBoxHeslo.Size = new System.Drawing.Size(150, 20);
            this.textBoxHeslo.TabIndex = 2;
            this.textBoxHeslo.UseSystemPasswordChar = true;
            // 
            // buttonOk
            // 
            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new System.Drawing.Point(129, 96);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.TabIndex = 3;
            this.buttonOk.Text = "OK";
            // 
            // buttonStorno
            // 
            this.buttonStorno.DialogResult = DialogResult.Cancel;
            this.buttonStorno.Location = new System.Drawing.Point(210, 96);
            this.buttonStorno.Name = "buttonStorno";
            this.buttonStorno.TabIndex = 4;
            this.buttonStorno.Text = "Storno";
            // 
            // FormNastaveniSql
            // 
            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonStorno;
            this.ClientSize = new System.Drawing.Size(299, 131);
            this.Controls.Add(this.labelInstance);
            this.Controls.Add(this.textBoxInstance);
            this.Controls.Add(this.labelLogin);
            this.Controls.Add(this.textBoxLogin);
            this.Controls.Add(this.labelHeslo);
            this.Controls.Add(this.textBoxHeslo);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonStorno);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "FormNastaveniSql";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Nastavení SQL Serveru";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
