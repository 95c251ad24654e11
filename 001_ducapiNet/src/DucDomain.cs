/*
 * Describes a domain of the account: its name, its tier, and a host list that starts empty.
 * ToString gives the bare name, the same text DucHost.FullName appends after a dot.
 */
namespace ducapi
{
    using System.Collections.Generic;

    /// <summary>
    /// Free is 0, so a DomainType above zero marks a paid domain.
    /// </summary>
    public enum DucDomainType
    {
        Free = 0,
        Plus,
        Static,
        Enterprise,
    }

    public class DucDomain
    {
        public DucDomain(string name, DucDomainType domainType)
        {
            Name = name;
            DomainType = domainType;
            Hosts = new List<DucHost>();
        }

        public string Name { get; private set; }

        public DucDomainType DomainType { get; private set; }

        public List<DucHost> Hosts { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
