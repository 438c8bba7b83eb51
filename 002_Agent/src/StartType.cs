/*
 * Flags for how the agent starts, parsed from the first program argument.
 */
using System;

namespace Agent
{
    [Flags]
    public enum StartType
    {
        None = 0,
        Dev = 1,
        Server = 2
    }
}
