using System;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// The legal consent text users accept.
    /// </summary>
    public class LegalConsent
    {
        public int Id { get; set; }

        public string Text { get; set; }

        public DateTime DateCreated { get; set; }
    }
}
