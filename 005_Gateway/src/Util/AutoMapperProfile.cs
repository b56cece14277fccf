/*
 * Maps Launcher entities to LocalLauncherViewModel. Title is copied into LauncherTitle explicitly
 * because the names differ, and other members follow AutoMapper's same-name convention.
 */
using AutoMapper;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;

namespace Gateway.Util
{
    /// <summary>
    /// The mappings the controllers use.
    /// </summary>
    public class AutoMapperProfile : Profile
    {
        public AutoMapperProfile()
        {
            CreateMap<Launcher, LocalLauncherViewModel>()
                .ForMember(target => target.LauncherTitle, options => options.MapFrom(source => source.Title));
        }
    }
}
