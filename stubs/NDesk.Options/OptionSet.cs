// Stand-in for the NDesk.Options package (not served here): its OptionSet, handing on to the served Mono.Options,
// which grew out of it and keeps its API (prototypes such as "c=|clientpath=", Add, Parse).
namespace NDesk.Options
{
    public class OptionSet : Mono.Options.OptionSet
    {
    }
}
