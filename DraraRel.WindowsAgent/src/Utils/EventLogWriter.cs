using System;
using System.Diagnostics;
using DraraRel.WindowsAgent.Windows;
using log4net;

namespace DraraRel.WindowsAgent.Utils
{
    /// <summary>
    /// A standby transition seen in the System log, or the error that kept the logger from watching it.
    /// </summary>
    public class EventRaisedEventArgs : EventArgs
    {
        public EventRaisedEventArgs(EventId eventId, Exception error)
        {
            EventId = eventId;
            Error = error;
        }

        public EventId EventId { get; }
        public Exception Error { get; }
    }

    /// <summary>
    /// Writes the service's event-log entries and watches the System log for the Kernel-Power
    /// modern-standby entries (506 enter, 507 exit), which reach no service as power events.
    /// </summary>
    public class EventLogger : IEventLogger
    {
        private const string SystemLogName = "System";
        private const string KernelPowerSource = "Kernel-Power";

        private readonly ILog _logger;
        private EventLog _eventLog;
        private EventLog _systemLog;

        public EventLogger(ILog logger)
        {
            _logger = logger;
        }

        public event EventRaisedEventHandler EventRaised;

        public void Initialize(EventLog eventLog, string serviceName, string logName)
        {
            eventLog.Source = serviceName;
            eventLog.Log = logName;
            _eventLog = eventLog;

            if (_systemLog != null)
                return;

            try
            {
                _systemLog = new EventLog(SystemLogName);
                _systemLog.EntryWritten += OnSystemEntryWritten;
                _systemLog.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                _systemLog?.Dispose();
                _systemLog = null;
                EventRaised?.Invoke(this, new EventRaisedEventArgs(EventId.Error, e));
            }
        }

        /// <summary>
        /// The text also goes to the agent's log, since some hosts (Mono) keep no event log.
        /// </summary>
        public void WriteEntry(string message, EventLogEntryType type, int eventId)
        {
            _logger.Info($"Event log entry {eventId} ({type}): {message}");

            if (_eventLog == null)
            {
                _logger.Warn("Event log not initialized, entry not written");
                return;
            }

            _eventLog.WriteEntry(message, type, eventId);
        }

        private void OnSystemEntryWritten(object sender, EntryWrittenEventArgs e)
        {
            var id = e.Entry.InstanceId & 0xFFFF;
            if ((id == (long)EventId.EnterStandBy || id == (long)EventId.ExitStandBy) &&
                (e.Entry.Source ?? string.Empty).Contains(KernelPowerSource))
            {
                EventRaised?.Invoke(this, new EventRaisedEventArgs((EventId)id, null));
            }
        }

        public void Dispose()
        {
            if (_systemLog == null)
                return;

            _systemLog.EnableRaisingEvents = false;
            _systemLog.EntryWritten -= OnSystemEntryWritten;
            _systemLog.Dispose();
            _systemLog = null;
        }
    }
}
