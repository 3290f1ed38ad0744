// Stand-in for MiniTogo.exe, the installed application: a separate, large program that is not
// rebuilt here. It only opens an empty window titled MiniTogo, so the payload, the shortcuts and the
// launch have an executable to point at.
using System;
using System.Windows.Forms;

static class MiniTogo
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "MiniTogo" });
    }
}
