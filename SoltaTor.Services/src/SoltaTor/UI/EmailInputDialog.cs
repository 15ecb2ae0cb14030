/*
 * Builds a small fixed-size modal WinForms dialog in code and returns what the user typed into its
 * single text box. The window title is the product name passed in. The form is created and
 * disposed within one call to Show, so no state outlives it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SoltaTor.UI
{
    /// <summary>Asks for the licence email.</summary>
    public static class EmailInputDialog
    {
        /// <summary>The trimmed email, or null when the user cancels.</summary>
        public static string Show(string productName)
        {
            using (var form = new Form())
            {
                var label = new Label { Text = "Enter the email address of your licence:", Location = new Point(12, 12), AutoSize = true };
                var textBox = new TextBox { Location = new Point(12, 36), Width = 320 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(176, 70) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(257, 70) };

                form.Text = productName;
                form.ClientSize = new Size(344, 106);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                // Enter presses OK and Escape presses Cancel, so closing the dialog from the
                // keyboard gives the matching result.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                form.Controls.AddRange(new Control[] { label, textBox, ok, cancel });

                // Closing with the window's X button also gives Cancel, so anything other than OK
                // yields null. Input made only of whitespace trims to empty and becomes null too.
                if (form.ShowDialog() != DialogResult.OK) return null;
                var email = textBox.Text.Trim();
                return email.Length == 0 ? null : email;
            }
        }
    }
}
