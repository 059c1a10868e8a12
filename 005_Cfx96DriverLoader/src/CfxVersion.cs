namespace Cfx96DriverLoader
{
    public enum CfxVersion
    {
        Version1,
        Version2,
        Version3,
        /// <summary>
        /// Must stay last so the earlier members keep their values.
        /// </summary>
        NotAvailable
    }
}
