/*
 * Position and size of a label item; ILabelElementEx also lets Fill resize it.
 */
namespace BarcodePrinterBase.Label
{
	public interface ILabelElement
	{
		int X { get; set; }
		
		int Y { get; set; }
		
		int Height { get; }
		
		int Width { get; }
	}
	
	public interface ILabelElementEx : ILabelElement
	{
		new int Height { get; set; }
		
		new int Width { get; set; }
	}
}
