/*
 * Entry point: runs the tray application's message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace IFSAurenaAgent
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new AurenaAgentTrayApp());
        }
    }
}
