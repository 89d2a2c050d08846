using log4net;
using log4net.Core;
using log4net.Repository;

namespace DraraRel.WindowsAgent.TrayIcon
{
    /// <summary>
    /// The tray keeps no log: every message goes to a logger of a private repository whose
    /// threshold is Off, so nothing is written anywhere.
    /// </summary>
    public class DummyLogger : LogImpl
    {
        private static readonly ILoggerRepository _repository = CreateRepository();

        public DummyLogger() : base(LogManager.GetLogger(_repository.Name, nameof(DummyLogger)).Logger)
        {
        }

        private static ILoggerRepository CreateRepository()
        {
            var repository = LogManager.CreateRepository(typeof(DummyLogger).FullName);
            repository.Threshold = Level.Off;
            return repository;
        }
    }
}
