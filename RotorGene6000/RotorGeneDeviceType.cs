namespace RotorGene6000
{
    /// <summary>
    /// The instrument that the Rotor-Gene program drives.
    /// </summary>
    public enum RotorGeneDeviceType
    {
        RotorGeneQ,
        RotorGene6000,
    }
}
