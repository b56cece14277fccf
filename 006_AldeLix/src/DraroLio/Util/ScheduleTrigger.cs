using System;
using Zenlelin.Domain.Core.Entities;

namespace AldeLix.DraroLio.Util
{
    /// <summary>
    /// When a schedule's playlist starts or stops.
    /// </summary>
    public class ScheduleTrigger
    {
        public Schedule Schedule { get; set; }

        public TokenEvent TokenEvent { get; set; }

        public DateTime TriggerTime { get; set; }
    }
}
