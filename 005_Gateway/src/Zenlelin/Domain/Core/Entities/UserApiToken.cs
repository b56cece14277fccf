using System;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// An API token of a user (table UserApiTokens); only the hash of its secret is kept.
    /// </summary>
    public class UserApiToken
    {
        public int Id { get; set; }

        public string UserId { get; set; }

        public string Name { get; set; }

        public string ApiTokenHash { get; set; }

        public DateTime DateCreated { get; set; }
    }
}
