/*
 * Holds a schedule as full DateTime values for shutdown, restart and displays off and on, each
 * with an enable flag, plus the displays-off state.
 */
using System;
using System.Runtime.Serialization;

namespace RenmeMex.Service.AutoShutdown
{
    [DataContract]
    public class ScheduleOutdated
    {
        [DataMember]
        public DateTime Shutdown { get; set; }
        [DataMember]
        public bool EnableShutdown { get; set; }
        [DataMember]
        public DateTime Restart { get; set; }
        [DataMember]
        public bool EnableRestart { get; set; }
        [DataMember]
        public DateTime DisplaysOff { get; set; }
        [DataMember]
        public DateTime DisplaysOn { get; set; }
        [DataMember]
        public bool EnableDisplaysOnAndOff { get; set; }
        [DataMember]
        public bool IsDisplaysStateOff { get; set; }
        /// <summary>
        /// Not a DataMember, so it is not serialized.
        /// </summary>
        public string PhysicalAddress { get; set; }
    }
}
