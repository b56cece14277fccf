using System;

namespace BRINENIA.Common
{
    /// <summary>
    /// A bundle package id with the rule that decides, for a configuration, whether it is installed.
    /// </summary>
    public class Package<TConfig, TType>
    {
        public Package(string id, TType type, Func<TConfig, bool> isRequired)
        {
            Id = id;
            Type = type;
            IsRequired = isRequired;
        }

        public string Id { get; }

        public TType Type { get; }

        public Func<TConfig, bool> IsRequired { get; }
    }
}
