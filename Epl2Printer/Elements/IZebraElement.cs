/*
 * Contract each label element implements to render itself as one EPL2 command line.
 */
namespace Epl2Printer.Elements
{
    public interface IZebraElement
    {
        string ToZebraInstruction();
    }
}
