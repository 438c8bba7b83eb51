/*
 * Two actions a managed process can take: START and STOP.
 */
namespace Agent.Processes
{
    public enum ProcessActionType
    {
        START,
        STOP
    }
}
