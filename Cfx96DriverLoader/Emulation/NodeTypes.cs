namespace Cfx96DriverLoader.Emulation
{
    public enum NodeTypes
    {
        /// <summary>
        /// The numeric values come from declaration order, so new members must be added at the end
        /// to keep stored values valid.
        /// </summary>
        Instruments = 0,
        MO,
        CFX96, // CFX REAL TIME
        CFX384,
        C96F, // CONVENTIONAL
        C384,
        C48F,
        S96F, // SATELLITE
        S384,
        S48F,
        CFX96T, // CFX TOUCH
        CFX384T,
        C96FT, // CONVENTIONAL DEEP
        /// <summary>
        /// This name contains "96", so it is sized as a 96-well plate.
        /// </summary>
        CFX296,
    }
}
