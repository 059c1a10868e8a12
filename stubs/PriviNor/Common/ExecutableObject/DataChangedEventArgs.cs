// Stand-in for PriviNor.Common.ExecutableObject of the CFX Manager assemblies: the notice that an
// analysis object's data changed.
using System;

namespace PriviNor.Common.ExecutableObject
{
    public class DataChangedEventArgs : EventArgs
    {
    }
}
