/*
 * Progress window without a control box, so the user can't close it from the title bar; SetText
 * replaces its default extraction message.
 */
using System.Windows.Forms;

namespace Instalace
{
    /// <summary>
    /// Progress window with one text, shown while a long step runs.
    /// </summary>
    public class FormPrubeh : Form
    {
        private Label labelText;

        public FormPrubeh()
        {
            InitializeComponent();
        }

        public void SetText(string text)
        {
            this.labelText.Text = text;
        }

        private void InitializeComponent()
        {
            this.labelText = new Label();
            this.SuspendLayout();
            // 
            // labelText
            // 
            this.labelText.Dock = DockStyle.Fill;
            this.labelText.Name = "labelText";
            this.labelText.Padding = new Padding(12);
            this.labelText.Text = "Rozbaluje se instalační balíček SQL.\nProsíme čekejte...";
            // 
            // FormPrubeh
            // 
            this.ClientSize = new System.Drawing.Size(384, 160);
            this.Controls.Add(this.labelText);
            this.ControlBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "FormPrubeh";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Průběh instalace";
            this.ResumeLayout(false);
        }
    }
}
