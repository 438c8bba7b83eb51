/*
 * Flags enum for environments: Dev and Server can combine, Undefined is neither.
 */
using System;

namespace Agent
{
    [Flags]
    public enum EnvironmentType
    {
        Undefined = 0,
        Dev = 1,
        Server = 2
    }
}
