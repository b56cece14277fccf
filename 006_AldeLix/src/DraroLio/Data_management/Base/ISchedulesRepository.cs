/*
 * Storage contract for schedules: all of them, those of one screen or one by id, plus update,
 * removal and rewriting the whole set from a list.
 */
using System.Collections.Generic;
using Zenlelin.Domain.Core.Entities;

namespace AldeLix.DraroLio.Data_management.Base
{
    public interface ISchedulesRepository
    {
        List<Schedule> GetAll();

        List<Schedule> GetByScreen(string ScreenId);

        Schedule GetOne(int id);

        void Update(Schedule target);

        void Remove(Schedule target);

        void ReWriteAll(List<Schedule> data);
    }
}
