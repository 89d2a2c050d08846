using System.Collections.Concurrent;
using System.Drawing;
using DraraRel.WindowsAgent.Common.TrayIcons;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    /// <summary>
    /// Maps a status to the tray's title and icon. A null status (the agent did not answer) uses
    /// the default status, which starts as "not running".
    /// </summary>
    public class TrayIconStatusManager : ITrayIconStatusManager
    {
        private const string TITLE = "DraraRel Agent";

        /// <summary>
        /// One icon per state, shared by every instance so polling makes no new handles.
        /// </summary>
        private static readonly ConcurrentDictionary<Color, Icon> _icons = new ConcurrentDictionary<Color, Icon>();

        private TrayIconStatus _defaultStatus = new TrayIconStatus();

        public void SetDefaultStatus(TrayIconStatus status)
        {
            _defaultStatus = status;
        }

        public string ResolveStatusTitle(TrayIconStatus status)
        {
            return $"{TITLE}: {Resolve(status ?? _defaultStatus).Title}";
        }

        public Icon ResolveStatusIcon(TrayIconStatus status)
        {
            return _icons.GetOrAdd(Resolve(status ?? _defaultStatus).Color, CreateIcon);
        }

        /// <summary>
        /// A problem code wins over the running flags; a running agent is "protected", and
        /// "encrypted" when its upstream queries are.
        /// </summary>
        private static (string Title, Color Color) Resolve(TrayIconStatus status)
        {
            switch (status.ErrorCode)
            {
                case TrayIconStatusCode.NetworkProblem: return ("network problem", Color.Orange);
                case TrayIconStatusCode.LocalSystemProblem: return ("local system problem", Color.Red);
                case TrayIconStatusCode.ServicePaused: return ("paused", Color.Gold);
            }

            if (!status.IsRunning) return ("not running", Color.Gray);

            return status.IsEncrypted ? ("protected, encrypted", Color.Green) : ("protected", Color.SteelBlue);
        }

        /// <summary>
        /// Blank placeholder art: a plain 16x16 square in the state's colour.
        /// </summary>
        private static Icon CreateIcon(Color color)
        {
            using (var bitmap = new Bitmap(16, 16))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(color);
                }

                return Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
