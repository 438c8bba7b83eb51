/*
 * Names four agent events: Start and Stop, each with a Dev variant.
 */
namespace Agent
{
    public enum AgentEventType
    {
        Start,
        Stop,
        StartDev,
        StopDev
    }
}
