namespace ducapi
{
    /// <summary>
    /// A host of the account. It is sent in an update only while Update is set.
    /// </summary>
    public class DucHost
    {
        public DucHost(string name, string wildcard, string location)
        {
            Name = name;
            Location = location;
        }

        public string Name { get; private set; }

        public string Location { get; set; }

        public DucDomain Domain { get; set; }

        public DucGroup Group { get; internal set; }

        public bool Update { get; set; }

        public string FullName
        {
            get { return Domain == null ? Name : Name + "." + Domain.Name; }
        }

        public override string ToString()
        {
            return FullName;
        }
    }

    /// <summary>
    /// A named group of hosts, updated as one when Update is set.
    /// </summary>
    public class DucGroup
    {
        public DucGroup(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public bool Update { get; set; }

        public void AddHost(DucHost host)
        {
            host.Group = this;
        }
    }

    public class DucNotice
    {
        public DucNotice(int id, string title, string link, string text)
        {
            Id = id;
            Title = title;
            Link = link;
            Text = text;
        }

        public int Id { get; private set; }

        public string Title { get; private set; }

        public string Link { get; private set; }

        public string Text { get; private set; }

        public bool Ignore { get; set; }
    }
}
