/*
 * Opens every xclog*.txt file in a directory as a ProcessLog, in the order Directory.GetFiles
 * returns them, with no sorting and no parent-child linking.
 */
using System.IO;
using System.Collections.Generic;

namespace TelvoVex.Common.Debugger.Logs
{
    public class SessionLog
    {
        public IEnumerable<ProcessLog> Logs { get { return _logs; } }
        private List<ProcessLog> _logs = new List<ProcessLog>();

        private SessionLog()
        {
        }

        public static SessionLog Open(string sessionLogPath)
        {
            var sessionLog = new SessionLog();
            foreach (var childLog in Directory.GetFiles(sessionLogPath, "xclog*.txt"))
            {
                var processLog = ProcessLog.Parse(childLog);
                sessionLog._logs.Add(processLog);
            }
            return sessionLog;
        }
    }
}
