/*
 * Carries one machine's schedule as a data contract: a schedule type, optional hour-and-minute
 * pairs for restart, shutdown, application restart and displays off and on, a displays-off flag
 * and a list of per-day schedules.
 */
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RenmeMex.Service.AutoShutdown
{
    [DataContract]
    public class Schedule
    {
        [DataMember]
        public Zenlelin.Domain.Core.Enumerations.ScheduleEnums.MachineScheduleType ScheduleType { get; set; }
        [DataMember]
        public int? RestartTimeHour { get; set; }
        [DataMember]
        public int? RestartTimeMinute { get; set; }
        [DataMember]
        public int? ShutdownTimeHour { get; set; }
        [DataMember]
        public int? ShutdownTimeMinute { get; set; }
        [DataMember]
        public int? RestartAppTimeHour { get; set; }
        [DataMember]
        public int? RestartAppTimeMinute { get; set; }
        [DataMember]
        public int? DisplaysOffTimeHour { get; set; }
        [DataMember]
        public int? DisplaysOffTimeMinute { get; set; }
        [DataMember]
        public int? DisplaysOnTimeHour { get; set; }
        [DataMember]
        public int? DisplaysOnTimeMinute { get; set; }
        [DataMember]
        public bool IsDisplaysStateOff { get; set; }
        /// <summary>
        /// A DataContractSerializer does not run field initializers, so after deserialization this
        /// list is null when the data has no such member.
        /// </summary>
        [DataMember]
        public List<MachineDailyScheduleViewModel> MachineDailySchedules { get; set; } = new List<MachineDailyScheduleViewModel>();

        /// <summary>
        /// Has no DataMember attribute, so data-contract serialization leaves it out.
        /// </summary>
        public string PhysicalAddress { get; set; }
    }
}
