namespace BarcodePrinterBase.Label.Elements
{
	/// <summary>
	/// Border whose size the builder can overwrite through ILabelElementEx, as Fill does with the
	/// label size less its margin.
	/// </summary>
	public class BorderElement : ILabelElementEx
	{
		public BorderElement(int x, int y, int h, int w)
		{
			X = x;
			Y = y;
			Height = h;
			Width = w;
		}

		/// <summary>
		/// Thickness stays 0 unless this overload is used.
		/// </summary>
		public BorderElement(int x, int y, int h, int w, int thickness):this(x,y,h,w)
		{
			Thickness = thickness;
		}

		#region ILabelElement implementation
		public int X { get; set; }

		public int Y { get; set; }

		public int Height { get; set; }

		public int Width { get; set; }
		#endregion

		public int Thickness { get; set; }
	}
}
