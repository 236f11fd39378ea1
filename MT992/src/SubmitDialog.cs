/*
 * Builds a fixed-size, centred modal prompt; each button closes it with its own DialogResult when
 * shown with ShowDialog, so the caller reads the choice from the return value.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The forms' submit dialog, compiled into both form assemblies: Accept gives DialogResult.Yes,
/// Reject DialogResult.No and Cancel DialogResult.Cancel.
/// </summary>
public class SubmitDialog : Form
{
    public SubmitDialog()
    {
        Text = "Submit";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(330, 90);
        Controls.Add(new Label { Text = "Accept or reject the message?", Location = new Point(12, 15), AutoSize = true });
        Controls.Add(new Button { Text = "Accept", DialogResult = DialogResult.Yes, Location = new Point(12, 50) });
        Controls.Add(new Button { Text = "Reject", DialogResult = DialogResult.No, Location = new Point(122, 50) });
        Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(232, 50) };
        Controls.Add(cancel);
        // Escape presses this button, so leaving the dialog from the keyboard also gives
        // DialogResult.Cancel.
        CancelButton = cancel;
    }
}
