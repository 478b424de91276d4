using System.Windows.Forms;

// The form of the main window and of every message, folder and print window that DesktopWindow opens.
internal sealed class MittMailWindow:Form{}
