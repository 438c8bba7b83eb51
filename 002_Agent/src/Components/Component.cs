/*
 * A named group of managed processes with a started flag; Init fills it after construction and
 * returns the same instance so calls can be chained.
 */
using Agent.Generic;
using Agent.Processes;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Agent.Components
{
    public class Component : GenericObject
    {
        private readonly List<ManagedProcess> _processes = new List<ManagedProcess>();

        /// <summary>
        /// Init appends rather than replaces, so a second call adds the processes again.
        /// </summary>
        public Component Init(string id, bool startup, params ManagedProcess[] processes)
        {
            Id = id;
            Startup = startup;
            _processes.AddRange(processes);

            return this;
        }

        public bool Started { get; set; }

        [JsonIgnore]
        public bool Startup { get; private set; }

        public IList<ManagedProcess> Processes
        {
            get
            {
                return _processes;
            }
        }
    }
}
