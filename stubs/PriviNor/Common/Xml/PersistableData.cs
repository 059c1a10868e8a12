// Stand-in for PriviNor.Common.Xml.PersistableData of the CFX Manager assemblies: named values kept
// with a data file (its view settings), written with it by PersistenceUtility.
using System.Collections.Generic;

namespace PriviNor.Common.Xml
{
    public class PersistableData : Dictionary<string, object>
    {
    }
}
