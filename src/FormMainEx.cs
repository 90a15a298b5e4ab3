/*
 * Launcher window. The constructor builds the controls and then shows the installer version from
 * the MainController singleton. Each of the three buttons passes this form to its own
 * MainController install flow.
 */
using System;
using System.Windows.Forms;

namespace Instalace
{
    /// <summary>
    /// Main window: each button hands this form to one MainController flow.
    /// </summary>
    public class FormMainEx : Form
    {
        private Label labelNadpis;
        private Label labelVerze;
        private Button buttonKlient;
        private Button buttonKompletni;
        private Button buttonSqlOnly;

        public FormMainEx()
        {
            InitializeComponent();
            // This must follow InitializeComponent, which creates labelVerze; the designer leaves
            // that label's text empty.
            this.labelVerze.Text = $"Verze instalátoru: {MainController.Instance.InstallerVersionNumber}";
        }

        private void InitializeComponent()
        {
            this.labelNadpis = new Label();
            this.labelVerze = new Label();
            this.buttonKlient = new Button();
            this.buttonKompletni = new Button();
            this.buttonSqlOnly = new Button();
            this.SuspendLayout();
            // 
            // labelNadpis
            // 
            this.labelNadpis.AutoSize = true;
            this.labelNadpis.Location = new System.Drawing.Point(12, 12);
            this.labelNadpis.Name = "labelNadpis";
            this.labelNadpis.Text = "Instalace PartnerLink 2.0";
            // 
            // buttonKlient
            // 
            this.buttonKlient.Location = new System.Drawing.Point(12, 40);
            this.buttonKlient.Name = "buttonKlient";
            this.buttonKlient.Size = new System.Drawing.Size(420, 30);
            this.buttonKlient.TabIndex = 0;
            this.buttonKlient.Text = "Instalace klientské aplikace";
            this.buttonKlient.UseVisualStyleBackColor = true;
            this.buttonKlient.Click += new EventHandler(this.buttonKlient_Click);
            // 
            // buttonKompletni
            // 
            this.buttonKompletni.Location = new System.Drawing.Point(12, 76);
            this.buttonKompletni.Name = "buttonKompletni";
            this.buttonKompletni.Size = new System.Drawing.Size(420, 30);
            this.buttonKompletni.TabIndex = 1;
            this.buttonKompletni.Text = "Kompletní instalace (SQL Server 2019 Express a klientská aplikace)";
            this.buttonKompletni.UseVisualStyleBackColor = true;
            this.buttonKompletni.Click += new EventHandler(this.buttonKompletni_Click);
            // 
            // buttonSqlOnly
            // 
            this.buttonSqlOnly.Location = new System.Drawing.Point(12, 112);
            this.buttonSqlOnly.Name = "buttonSqlOnly";
            this.buttonSqlOnly.Size = new System.Drawing.Size(420, 30);
            this.buttonSqlOnly.TabIndex = 2;
            this.buttonSqlOnly.Text = "Instalace pouze SQL Serveru";
            this.buttonSqlOnly.UseVisualStyleBackColor = true;
            this.buttonSqlOnly.Click += new EventHandler(this.buttonSqlOnly_Click);
            // 
            // labelVerze
            // 
            this.labelVerze.AutoSize = true;
            this.labelVerze.Location = new System.Drawing.Point(12, 152);
            this.labelVerze.Name = "labelVerze";
            // 
            // FormMainEx
            // 
            this.ClientSize = new System.Drawing.Size(444, 180);
            this.Controls.Add(this.labelNadpis);
            this.Controls.Add(this.buttonKlient);
            this.Controls.Add(this.buttonKompletni);
            this.Controls.Add(this.buttonSqlOnly);
            this.Controls.Add(this.labelVerze);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "FormMainEx";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Instalace PartnerLink 2.0";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void buttonKlient_Click(object sender, EventArgs e)
        {
            MainController.Instance.ProvedKlientskouInstalaci(this);
        }

        private void buttonKompletni_Click(object sender, EventArgs e)
        {
            MainController.Instance.ProvedKompletniInstalaci(this);
        }

        private void buttonSqlOnly_Click(object sender, EventArgs e)
        {
            MainController.Instance.ProvedInstalaciSqlOnly(this);
        }
    }
}
