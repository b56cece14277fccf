/*
 * Reads and writes Schedule entries in the shared JSON data file, keyed by Id. Each query rereads
 * the file. Each change reads the whole DataSet, alters only the schedule list and writes
 * everything back.
 */
using Zenlelin.Domain.Core.Entities;
using AldeLix.DraroLio.Data_management.Base;
using System.Collections.Generic;
using System.Linq;

namespace AldeLix.DraroLio.Data_management.Repositories
{
    public class SchedulesRepository : BaseRepository, ISchedulesRepository
    {
        public List<Schedule> GetAll()
        {
            DataSet dataSet = ReadInstance();
            // The list comes from a fresh read, so changing it has no effect on the file unless it
            // is passed to ReWriteAll.
            return dataSet.SchedulesCollection;
        }
        public List<Schedule> GetByScreen(string ScreenId)
        {
            return GetAll().Where(x => x.MonitorHandler == ScreenId).ToList();
        }
        public Schedule GetOne(int id)
        {
            return GetAll().FirstOrDefault(x => x.Id == id);
        }
        public void Update(Schedule target)
        {
            DataSet dataSet = ReadInstance();
            // Works as an upsert. For example, with stored Ids 1 and 2, a target with Id 2
            // replaces the second entry in place, while a target with Id 7 gives index -1 and is
            // appended.
            var existingTarget = dataSet.SchedulesCollection.FirstOrDefault(x => x.Id == target.Id);
            int idx = dataSet.SchedulesCollection.IndexOf(existingTarget);
            if (idx >= 0)
                dataSet.SchedulesCollection[idx] = target;
            else
                dataSet.SchedulesCollection.Add(target);
            WriteInstance(dataSet);
        }

        public void Remove(Schedule target)
        {
            DataSet dataSet = ReadInstance();

            // Removes every schedule sharing the target's Id; only Id is compared, so the other
            // fields of target do not matter.
            dataSet.SchedulesCollection.RemoveAll(x => x.Id == target.Id);

            WriteInstance(dataSet);
        }

        public void ReWriteAll(List<Schedule> data)
        {
            DataSet dataSet = ReadInstance();

            // Replaces the schedule list wholesale; screens and applications keep what was read.
            dataSet.SchedulesCollection = data;

            WriteInstance(dataSet);
        }
    }
}
