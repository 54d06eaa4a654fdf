// Stand-in for SimHub's SimHubWPF.exe, a host program that is not rebuilt here: a window that
// stays open until it is closed. stubs/simhub/legacy.sh lays it out as a legacy SimHub install.
using System;
using System.Drawing;
using System.Windows.Forms;

static class SimHubWPF
{
    [STAThread]
    static void Main()
    {
        var window = new Form { Text = "SimHub", ClientSize = new Size(360, 120) };
        window.Controls.Add(new Label { Text = "SimHub " + AppDomain.CurrentDomain.BaseDirectory, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        Application.Run(window);
    }
}
