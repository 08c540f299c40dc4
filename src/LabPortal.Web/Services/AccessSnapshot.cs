using System;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace LabPortal.Web.Services
{
    public sealed class AccessSnapshot
    {
        /// <summary>
        /// default! only silences the nullable warning; Name stays null unless the initializer sets
        /// it.
        /// </summary>
        public string Name { get; init; } = default!;

        public bool Authenticated { get; init; }
        public bool DomainUser { get; init; }

        public bool InAdmins { get; init; }
        public bool InUsers { get; init; }

        public string? AdCheckError { get; init; }
        /// <summary>
        /// Defaults to an empty array, so it is non-null when not set.
        /// </summary>
        public IReadOnlyList<string> TokenGroups { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Like Name, both groups are null unless the initializer sets them.
        /// </summary>
        public AdGroupInfo AdminsGroup { get; init; } = default!;
        public AdGroupInfo UsersGroup { get; init; } = default!;
    }
    
    public sealed class AdGroupInfo
    {
        public bool Found { get; set; }
        public string Requested { get; set; } = "";      // the form as requested
        public string? Sam { get; set; }                 // sAMAccountName in AD, if found
        public string? Dn { get; set; }                  // Distinguished Name, if found
        public bool Security { get; set; }               // is it a Security group?
        public bool Member { get; set; }                 // is the user a member?
        public string? Error { get; set; }               // set when the lookup failed
    }
}
