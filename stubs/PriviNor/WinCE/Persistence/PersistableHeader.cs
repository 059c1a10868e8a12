// Stand-in for the header and identifier of persisted objects in the CFX Manager assemblies
// (PriviNor.WinCE.Persistence).
namespace PriviNor.WinCE.Persistence
{
    public interface IPersistableHeader
    {
        string CreationFullyQualifiedName { get; set; }
        string FullyQualifiedName { get; set; }
    }

    public class PersistableHeader : IPersistableHeader
    {
        public string Checksum { get; set; }
        public string FullyQualifiedName { get; set; }
        public string CreationFullyQualifiedName { get; set; }
        public string Version { get; set; }
        public string Tag { get; set; }
    }

    public class PersistableIdentifier
    {
        public string IdentityKey { get; set; }
    }
}
