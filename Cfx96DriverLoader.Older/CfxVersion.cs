/*
 * Enumerates three CFX versions plus NotAvailable, with values zero to three.
 */
namespace Cfx96DriverLoader
{
    public enum CfxVersion
    {
        Version1 = 0,
        Version2 = 1,
        Version3 = 2,
        NotAvailable = 3
    }
}
