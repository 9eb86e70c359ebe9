/*
 * A log sink that receives each LogEntry passed to AddLogMessage.
 */
namespace Princess.Utils.Diagnostics
{
    public interface ILogAppender
    {
        void AddLogMessage(LogEntry logEntry);
    }
}
