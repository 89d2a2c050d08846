using System.Windows.Forms;
using DraraRel.WindowsAgent.TrayIcon.TrayIcons;

namespace DraraRel.WindowsAgent.TrayIcon
{
    public class ApplicationRunner : IApplicationRunner
    {
        private readonly ITrayIconContext _trayIconContext;

        public ApplicationRunner(ITrayIconContext trayIconContext)
        {
            _trayIconContext = trayIconContext;
        }

        /// <summary>
        /// Runs the message loop until the tray exits, then disposes the context, which removes
        /// the icon.
        /// </summary>
        public void Start()
        {
            using (var context = (ApplicationContext)_trayIconContext)
            {
                Application.Run(context);
            }
        }
    }
}
