// Stand-in for the audit trail types of the CFX Manager assemblies
// (PriviNor.Common.AuditTracking): one change with its old and new value.
namespace PriviNor.Common.AuditTracking
{
    public class AuditableItems
    {
        public enum Auditable { PlateRead }
    }

    public class AuditChangeDetail
    {
        public string NewValue { get; set; }
        public string OldValue { get; set; }
        public string Description { get; set; }
        public AuditableItems.Auditable Auditable { get; set; }
    }
}
