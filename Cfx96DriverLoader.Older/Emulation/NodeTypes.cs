/*
 * Enumerates node kinds with implicit values from zero; CFX296 is explicitly 13, right after
 * C96FT.
 */
namespace Cfx96DriverLoader.Emulation
{
    public enum NodeTypes
    {
        Instruments,
        MO,
        CFX96,
        CFX384,
        C96F,
        C384,
        C48F,
        S96F,
        S384,
        S48F,
        CFX96T,
        CFX384T,
        C96FT,
        CFX296 = 13
    }
}
