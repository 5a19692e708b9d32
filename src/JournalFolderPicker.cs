using System.Windows.Forms;

internal static class JournalFolderPicker
{
    /// <summary>
    /// Shows the folder dialog at initial and returns the chosen folder, or "" when the user
    /// cancels.
    /// </summary>
    internal static string Choose(string initial)
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog {
            Description = "Choose your Elite Dangerous journal folder",
            SelectedPath = initial })
            return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : "";
    }
}
