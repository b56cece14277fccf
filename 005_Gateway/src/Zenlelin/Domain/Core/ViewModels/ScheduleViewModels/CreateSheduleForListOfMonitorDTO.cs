using System.Collections.Generic;
using Zenlelin.Domain.Core.Common.MonitorKey;

namespace Zenlelin.Domain.Core.ViewModels.ScheduleViewModels
{
    /// <summary>
    /// A new schedule for several monitors (in place of the one monitor's address and handler).
    /// </summary>
    public class CreateSheduleForListOfMonitorDTO : CreateScheduleDTO
    {
        public List<MonitorKey> Monitors { get; set; } = new List<MonitorKey>();
    }
}
