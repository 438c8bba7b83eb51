/*
 * Base for stored objects, holding a string Id that only subclasses can set.
 */
namespace Agent.Generic
{
    public abstract class GenericObject 
    {
        public string Id { get; protected set; }
    }
}
