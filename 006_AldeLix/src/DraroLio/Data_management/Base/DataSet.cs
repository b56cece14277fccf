/*
 * Root object kept in data.json, with one list each for screens, applications and schedules. The
 * constructor starts all three empty, so a fresh instance has no null lists.
 */
using Zenlelin.Domain.Core.Entities;
using AldeLix.DraroLio.Info_classes;
using System.Collections.Generic;

namespace AldeLix.DraroLio.Data_management.Base
{
    public class DataSet
    {
        public DataSet()
        {
            ScreenInfoCollection = new List<ScreenInfo>();
            ApplicationInfoCollection = new List<ApplicationInfo>();
            SchedulesCollection = new List<Schedule>();
        }

        public List<ScreenInfo> ScreenInfoCollection { get; set; }
        public List<ApplicationInfo> ApplicationInfoCollection { get; set; }
        public List<Schedule> SchedulesCollection { get; set; }
    }
}
