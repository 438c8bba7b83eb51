/*
 * Immutable pair of a process id and the action that ProcessManager applies to it, queued and
 * handled in order by its background loop.
 */
namespace Agent.Processes
{
    public class ProcessAction
    {
        public ProcessAction(string processId, ProcessActionType action)
        {
            ProcessId = processId;
            Action = action;
        }

        public string ProcessId { get; private set; }

        public ProcessActionType Action { get; private set; }
    }
}
