/*
 * The caller configures this result dialog with SetDotazNaPokracovani before showing it. Zavřít
 * sits exactly where Ne does, so only one button set is visible at a time.
 */
using System.Windows.Forms;

namespace Instalace
{
    /// <summary>
    /// Shows the result of the SQL Server setup. With the question it closes with Yes or No,
    /// without it only with OK.
    /// </summary>
    public class FormVysledekInstalaceSql : Form
    {
        private TextBox textBoxVysledek;
        private Label labelDotaz;
        private Button buttonAno;
        private Button buttonNe;
        private Button buttonZavrit;

        public FormVysledekInstalaceSql()
        {
            InitializeComponent();
        }

        public void SetDotazNaPokracovani(bool dotaz, string text)
        {
            // This normalizes line breaks to CRLF for the multiline box. Collapsing CRLF first
            // keeps existing pairs from doubling, so "a\r\nb\nc" becomes "a\r\nb\r\nc".
            this.textBoxVysledek.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            this.labelDotaz.Visible = dotaz;
            this.buttonAno.Visible = dotaz;
            this.buttonNe.Visible = dotaz;
            this.buttonZavrit.Visible = !dotaz;
        }

        private void InitializeComponent()
        {
            this.textBoxVysledek = new TextBox();
            this.labelDotaz = new Label();
            this.buttonAno = new Button();
            this.buttonNe = new Button();
            this.buttonZavrit = new Button();
            this.SuspendLayout();
            // 
            // textBoxVysledek
            // 
            this.textBoxVysledek.Location = new System.Drawing.Point(12, 12);
            this.textBoxVysledek.Multiline = true;
            this.textBoxVysledek.Name = "textBoxVysledek";
            this.textBoxVysledek.ReadOnly = true;
            this.textBoxVysledek.ScrollBars = ScrollBars.Vertical;
            this.textBoxVysledek.Size = new System.Drawing.Size(460, 200);
            this.textBoxVysledek.TabStop = false;
            // 
            // labelDotaz
            // 
            this.labelDotaz.AutoSize = true;
            this.labelDotaz.Location = new System.Drawing.Point(12, 225);
            this.labelDotaz.Name = "labelDotaz";
            this.labelDotaz.Text = "Pokračovat instalací klientské aplikace?";
            // 
            // buttonAno
            // 
            this.buttonAno.DialogResult = DialogResult.Yes;
            this.buttonAno.Location = new System.Drawing.Point(316, 220);
            this.buttonAno.Name = "buttonAno";
            this.buttonAno.TabIndex = 1;
            this.buttonAno.Text = "Ano";
            // 
            // buttonNe
            // 
            this.buttonNe.DialogResult = DialogResult.No;
            this.buttonNe.Location = new System.Drawing.Point(397, 220);
            this.buttonNe.Name = "buttonNe";
            this.buttonNe.TabIndex = 2;
            this.buttonNe.Text = "Ne";
            // 
            // buttonZavrit
            // 
            this.buttonZavrit.DialogResult = DialogResult.OK;
            this.buttonZavrit.Location = new System.Drawing.Point(397, 220);
            this.buttonZavrit.Name = "buttonZavrit";
            this.buttonZavrit.TabIndex = 3;
            this.buttonZavrit.Text = "Zavřít";
            // 
            // FormVysledekInstalaceSql
            // 
            this.ClientSize = new System.Drawing.Size(484, 255);
            this.Controls.Add(this.textBoxVysledek);
            this.Controls.Add(this.labelDotaz);
            this.Controls.Add(this.buttonAno);
            this.Controls.Add(this.buttonNe);
            this.Controls.Add(this.buttonZavrit);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "FormVysledekInstalaceSql";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Výsledek instalace SQL Serveru";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
