// Stand-in for Neudesic.Identity.Synchronization (the maker's, not served). The directory that account sync
// reads is a sign-in service and is not rebuilt: FileAccountProvider lists the accounts written in a file instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Neudesic.Identity.Synchronization {
    public class ProviderAccount {
        public string Id { get; set; }
        public string Name { get; set; }
        public string EmailAddress { get; set; }
    }

    public abstract class AccountProvider {
        /// <summary>The id of the authentication provider that made it.</summary>
        public Guid Id { get; set; }

        public abstract IEnumerable<ProviderAccount> ListAccounts();
    }

    /// <summary>One account a non-empty line of the file: id,name,address.</summary>
    public class FileAccountProvider : AccountProvider {
        readonly string _path;

        public FileAccountProvider(string path) { _path = path; }

        public override IEnumerable<ProviderAccount> ListAccounts() {
            return File.ReadAllLines(_path).Where(x => x.Trim() != "").Select(x => x.Split(',')).Select(x => new ProviderAccount { Id = x[0].Trim(), Name = x[1].Trim(), EmailAddress = x[2].Trim() });
        }
    }
}
