/*
 * Builds the static mapper from AutoMapperProfile and then validates it; on an invalid
 * configuration it throws after Mapper is already set.
 */
using AutoMapper;

namespace Gateway.Util
{
    public class AutoMapperConfig
    {
        public static IMapper Mapper;
        public static void ConfigureAutoMapper()
        {           
            var cfg = new MapperConfiguration(c =>
            {
                c.AddProfile<AutoMapperProfile>();
            });
            Mapper = cfg.CreateMapper();
            cfg.AssertConfigurationIsValid();
        }
    }
}
