/*
 * The caller fills this dialog with PreSetNastaveni before showing it and reads it afterwards
 * through GetNastaveni or GetConnectionString. It has only an OK button and no CancelButton, but
 * the title bar can still close it with Cancel.
 */
using System.Windows.Forms;

namespace Instalace
{
    /// <summary>
    /// Connection to the application's database server, preset by CheckDatabase and confirmed by
    /// the user.
    /// </summary>
    public class FormPredvolbyAplikace : Form
    {
        private Label labelServer;
        private Label labelLogin;
        private Label labelHeslo;
        private Label labelDatabaze;
        private TextBox textBoxServer;
        private TextBox textBoxLogin;
        private TextBox textBoxHeslo;
        private TextBox textBoxDatabaze;
        private Button buttonOk;

        public FormPredvolbyAplikace()
        {
            InitializeComponent();
        }

        public void PreSetNastaveni(string source, string user, string password, string database)
        {
            this.textBoxServer.Text = source;
            this.textBoxLogin.Text = user;
            this.textBoxHeslo.Text = password;
            this.textBoxDatabaze.Text = database;
        }

        public Nastaveni GetNastaveni()
        {
            // All four boxes map onto Nastaveni as typed, and this is the only place the database
            // box is read.
            return new Nastaveni { DbSource = this.textBoxServer.Text, DbUserId = this.textBoxLogin.Text, DbPassword = this.textBoxHeslo.Text, DbName = this.textBoxDatabaze.Text };
        }

        public string GetConnectionString(bool withDatabase)
        {
            // The second argument is string.Empty rather than the database box, so the typed
            // database name does not enter this string; withDatabase is only forwarded.
            return MainController.Instance.CreateConnectionString(this.textBoxServer.Text, string.Empty, this.textBoxLogin.Text, this.textBoxHeslo.Text, withDatabase);
        }

        private void InitializeComponent()
        {
            this.labelServer = new Label();
            this.labelLogin = new Label();
            this.labelHeslo = new Label();
            this.labelDatabaze = new Label();
            this.textBoxServer = new TextBox();
            this.textBoxLogin = new TextBox();
            this.textBoxHeslo = new TextBox();
            this.textBoxDatabaze = new TextBox();
            this.buttonOk = new Button();
            this.SuspendLayout();
            // 
            // labelServer
            // 
            this.labelServer.AutoSize = true;
            this.labelServer.Location = new System.Drawing.Point(12, 15);
            this.labelServer.Name = "labelServer";
            this.labelServer.Text = "SQL Server:";
            // 
            // textBoxServer
            // 
            this.textBoxServer.Location = new System.Drawing.Point(135, 12);
            this.textBoxServer.Name = "textBoxServer";
            this.textBoxServer.Size = new System.Drawing.Size(150, 20);
            this.textBoxServer.TabIndex = 0;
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
            // labelDatabaze
            // 
            this.labelDatabaze.AutoSize = true;
            this.labelDatabaze.Location = new System.Drawing.Point(12, 93);
            this.labelDatabaze.Name = "labelDatabaze";
            this.labelDatabaze.Text = "Databáze:";
            // 
            // textBoxDatabaze
            // 
            this.textBoxDatabaze.Location = new System.Drawing.Point(135, 90);
            this.textBoxDatabaze.Name = "textBoxDatabaze";
            this.textBoxDatabaze.Size = new System.Drawing.Size(150, 20);
            this.textBoxDatabaze.TabIndex = 3;
            // 
            // buttonOk
            // 
            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new System.Drawing.Point(210, 122);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.TabIndex = 4;
            this.buttonOk.Text = "OK";
            // 
            // FormPredvolbyAplikace
            // 
            this.AcceptButton = this.buttonOk;
            this.ClientSize = new System.Drawing.Size(299, 157);
            this.Controls.Add(this.labelServer);
            this.Controls.Add(this.textBoxServer);
            this.Controls.Add(this.labelLogin);
            this.Controls.Add(this.textBoxLogin);
            this.Controls.Add(this.labelHeslo);
            this.Controls.Add(this.textBoxHeslo);
            this.Controls.Add(this.labelDatabaze);
            this.Controls.Add(this.textBoxDatabaze);
            this.Controls.Add(this.buttonOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "FormPredvolbyAplikace";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Předvolby aplikace";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
