using System.Windows.Forms;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    /// <summary>
    /// The message loop's context: it has no main form, so the loop runs until Application.Exit.
    /// </summary>
    public class TrayIconContext : ApplicationContext, ITrayIconContext
    {
        public TrayIconContext(ITrayIconApplication application)
        {
            Application = application;
        }

        public ITrayIconApplication Application { get; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Application.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
