/*
 * Accepts a value only when it is a sequence of strings with at least one item, each non-null and
 * made solely of 10 to 12 hexadecimal digits; anything else, null included, fails with the
 * field-named message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zenlelin.Domain.Core.Common.Attributes
{
    /// <summary>
    /// Valid for a non-empty list of machine physical addresses (10 to 12 hexadecimal digits each).
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property)]
    public class MachineAddressListAttribute : ValidationAttribute
    {
        private static readonly Regex PhysicalAddress = new Regex("^[a-fA-F0-9]{10,12}$");

        public MachineAddressListAttribute() : base("The {0} field must list machine physical addresses.")
        {
        }

        public override bool IsValid(object value)
        {
            // Separators fail the pattern: "00AABBCCDDEE" passes, "00-AA-BB-CC-DD-EE" does not.
            return value is IEnumerable<string> addresses && addresses.Any() && addresses.All(a => a != null && PhysicalAddress.IsMatch(a));
        }
    }
}
