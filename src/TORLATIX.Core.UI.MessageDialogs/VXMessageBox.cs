using System.Windows.Forms;

namespace TORLATIX.Core.UI.MessageDialogs
{
    /// <summary>
    /// The program's message box: a Windows Forms message box.
    /// </summary>
    public static class VXMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }
}
