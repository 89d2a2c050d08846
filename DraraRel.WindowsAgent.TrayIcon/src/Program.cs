using System;
using System.Windows.Forms;
using DraraRel.WindowsAgent.TrayIcon.Configurations;
using Unity;

namespace DraraRel.WindowsAgent.TrayIcon
{
    public static class Program
    {
        /// <summary>
        /// Visual styles are set before the container builds the first control (the context
        /// menu), as Windows Forms requires.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            UnityConfig.RegisterComponents().Resolve<IApplicationRunner>().Start();
        }
    }
}
