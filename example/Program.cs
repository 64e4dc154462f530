using System;
using System.Windows.Forms;
using Pololu.FirmwareUpgrade;

// Opens the firmware upgrade dialog as a device's configuration program would.
static class Program
{
    [STAThread]
    static void Main()
    {
        Application.Run(new FirmwareUpgrade("Example Device", new string[] { @"USB\VID_1234&PID_5678" }));
    }
}
