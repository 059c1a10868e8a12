namespace Cfx96DriverLoader
{
    public enum CfxVersion
    {
        Version1,
        Version2,
        Version3,
        /// <summary>
        /// New members go after this one, so the earlier members keep their values.
        /// </summary>
        NotAvailable,
        Unknown,
        Unknown3,
        Cfx96C1000
    }
}
