/*
 * Two Windows-service utility contracts. One cleans DNS settings on interfaces. The other wraps a
 * System.Diagnostics EventLog: it is set up through Initialize with a log, a service name and a
 * log name, writes typed entries with event IDs, and raises EventRaised.
 */
using System.Diagnostics;

namespace DraraRel.WindowsAgent.Utils
{
    public delegate void EventRaisedEventHandler(object sender, EventRaisedEventArgs e);

    public interface IDnsRegistryCleaner
    {
        void CleanInterfaces();
    }

    public interface IEventLogger : System.IDisposable
    {
        event EventRaisedEventHandler EventRaised;
        void Initialize(EventLog eventLog, string serviceName, string logName);
        void WriteEntry(string message, EventLogEntryType type, int eventId);
    }
}
