/*
 * Builds a fixed-size dialog with two labelled text boxes, pre-filled from the CARD and TACHO
 * target directory settings. Only the OK handler writes the boxes back into the settings, after
 * which it closes the form.
 */
using System;
using System.Windows.Forms;

namespace DBox2Reader
{
    /// <summary>
    /// Options dialog: the target directories for the CARD and the TACHO data.
    /// OK writes them into the settings, which are saved on exit; closing otherwise changes nothing.
    /// </summary>
    class TargetDirectoryForm : Form
    {
        private TextBox tbCARD;
        private TextBox tbTACHO;

        public TargetDirectoryForm()
        {
            Text = "DBox2Reader - Optionen";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(420, 130);

            // Rows start 40 pixels apart (10 and 50), so the second box ends at 50 + 17 + 20 = 87,
            // just above the OK button at 95.
            tbCARD = addDirectoryRow("Zielverzeichnis CARD-Daten:", 10, Settings.Default.targetDirectoryCARD);
            tbTACHO = addDirectoryRow("Zielverzeichnis TACHO-Daten:", 50, Settings.Default.targetDirectoryTACHO);

            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.SetBounds(330, 95, 80, 25);
            btnOK.Click += new EventHandler(btnOK_Click);
            Controls.Add(btnOK);
            // With AcceptButton set, pressing Enter in either box runs the same handler as
            // clicking OK.
            AcceptButton = btnOK;
        }

        /// <summary>
        /// Places a 15-pixel label at the given top and a text box 17 pixels below it, both 400
        /// wide, and returns the box so the OK handler can read it back.
        /// </summary>
        private TextBox addDirectoryRow(string label, int top, string directory)
        {
            Label lbl = new Label();
            lbl.Text = label;
            lbl.SetBounds(10, top, 400, 15);
            Controls.Add(lbl);

            TextBox tb = new TextBox();
            tb.Text = directory;
            tb.SetBounds(10, top + 17, 400, 20);
            Controls.Add(tb);
            return tb;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Text is stored as typed, without any check; an empty box stores an empty string.
            Settings.Default.targetDirectoryCARD = tbCARD.Text;
            Settings.Default.targetDirectoryTACHO = tbTACHO.Text;
            Close();
        }
    }
}
