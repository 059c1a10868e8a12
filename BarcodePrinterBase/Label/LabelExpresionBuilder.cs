/*
 * Records label elements with a placement rule and resolves them into coordinates for one label
 * size. Chained calls add an element, then set the rule of the element just added in elements,
 * with line offsets kept in lineOffsets. GetElements replays each entry into a new LabelBuilder,
 * which remembers the previous element's X, Y and height to turn center, line and fill rules into
 * absolute X and Y, and returns the elements sorted top to bottom, then left to right.
 */
namespace BarcodePrinterBase.Label
{
	using System.Collections.Generic;
	using System.Drawing;
	
	using BarcodePrinterBase.Label.Elements;
	
	public abstract class LabelExpresionBuilder
	{
		public enum LabelPosition
		{
			Absolute,
			Center,
			VerticalCenter,
			HorizontalCenter,
			NextLine,
			PrevLine,
			Fill
		}
		
		/// <summary>
		/// Resolves rules for one label size; GetElements makes a new one per call, so its
		/// previous-element state starts at 0.
		/// </summary>
		public class LabelBuilder
		{
			private readonly int height;
			private readonly int width;
			private readonly List<ILabelElement> elements = new List<ILabelElement>();
			
			public LabelBuilder(int height, int width)
			{
				this.height = height;
				this.width = width;
			}
			
			public int Height { 
				get {
					return height;
				}
			}
			
			public int Width { 
				get {
					return width;
				}
			}
			
			public IEnumerable<ILabelElement> Elements { 
				get {
					// Sorts in place on each read, by Y then X; List.Sort is unstable, so elements
					// tied on both keep no set order.
					elements.Sort((ILabelElement a, ILabelElement b) => a.Y < b.Y ? -1 : a.Y > b.Y ? 1 : a.X < b.X ? -1 : a.X > b.X ? 1 : 0);
					return elements;
				}
			}
			
			/// <summary>
			/// X, Y and height of the element added before the current one, taken by Add; while
			/// they are 0, a first element on a line rule lands at its offsets.
			/// </summary>
			int lastx;
			int lasty;
			int lastHeight;
			
			ILabelElement lastElement;
			
			/// <summary>
			/// Snapshots the outgoing element before switching, so line rules measure from the
			/// element added just before.
			/// </summary>
			public LabelBuilder Add(ILabelElement element)
			{
				if (lastElement != null) {
					lastHeight = lastElement.Height;
					lastx = lastElement.X;
					lasty = lastElement.Y;
				}
				lastElement = element;
				elements.Add(element);
				return this;
			}
			
			/// <summary>
			/// Uses elmWidth but the element's own height; e.g. a label 200 wide and 100 high with
			/// an element 50 by 20 gives X 75, Y 40. An element larger than the label gets a
			/// negative coordinate.
			/// </summary>
			public LabelBuilder AtCenter(int elmWidth)
			{
				if (lastElement == null)
					return this;
				
				return At((width - elmWidth) / 2, (height - lastElement.Height) / 2);
			}
			
			public LabelBuilder AtCenter()
			{
				if (lastElement == null)
					return this;
				
				return AtCenter(lastElement.Width);
			}
			
			public LabelBuilder AtHorizontalCenter(int y, int elmWidth)
			{
				if (lastElement == null)
					return this;
				
				return At((width - elmWidth) / 2, y);
			}
			
			public LabelBuilder AtHorizontalCenter()
			{
				if (lastElement == null)
					return this;
				
				return MoveX((width - lastElement.Width) / 2);
			}
			
			public LabelBuilder AtHorizontalCenter(int elmWidth)
			{
				if (lastElement == null)
					return this;
				
				return MoveX((width - elmWidth) / 2);
			}
			
			public LabelBuilder AtVerticalCenter(int x)
			{
				if (lastElement == null)
					return this;
				
				return At(x, (height - lastElement.Height) / 2);
			}
			
			public LabelBuilder AtVerticalCenter()
			{
				if (lastElement == null)
					return this;
				
				// Changes Y only; X stays as set by LabelExpresionBuilder.AtVerticalCenter(x).
				return MoveY((height - lastElement.Height) / 2);
			}
			
			public LabelBuilder At(int x, int y)
			{
				if (lastElement != null) {
					MoveX(x);
					MoveY(y);
				}
				return this;
			}
			
			/// <summary>
			/// Resizes only an ILabelElementEx; any other element is not moved either.
			/// </summary>
			public LabelBuilder At(int x, int y, int h, int w)
			{
				var elm = lastElement as ILabelElementEx;
				
				if (elm != null) {
					MoveX(x);
					MoveY(y);
					elm.Width = w;
					elm.Height = h;
				}
				return this;
			}
			
			public LabelBuilder MoveX(int x)
			{
				lastx = x;
				lastElement.X = x;
				return this;
			}
			
			public LabelBuilder MoveY(int y)
			{
				lasty = y;
				lastElement.Y = y;
				return this;
			}
			
			public LabelBuilder AtNextLine()
			{
				return AtNextLine(0, 0);
			}
			
			public LabelBuilder AtNextLine(int yOffset)
			{
				return AtNextLine(0, yOffset);
			}
			
			/// <summary>
			/// Below the previous element: previous X 10, Y 20, height 30, with offsets 0 and 5,
			/// gives X 10, Y 55.
			/// </summary>
			public LabelBuilder AtNextLine(int xOffset, int yOffset)
			{
				return At(lastx + xOffset, lasty + yOffset + lastHeight);
			}
			
			public LabelBuilder AtPrevLine()
			{
				return AtPrevLine(0, 0);
			}
			
			public LabelBuilder AtPrevLine(int yOffset)
			{
				return AtPrevLine(0, yOffset);
			}
			
			/// <summary>
			/// Above the previous element, using the current element's height so its bottom sits
			/// yOffset above the previous top: previous Y 100, height 20, yOffset 5 gives Y 75.
			/// </summary>
			public LabelBuilder AtPrevLine(int xOffset, int yOffset)
			{
				return At(lastx + xOffset, lasty - yOffset - (lastElement == null ? 0 : lastElement.Height));
			}
			
		}

		/// <summary>
		/// Add uses Dictionary.Add, so adding the same element instance twice throws
		/// ArgumentException.
		/// </summary>
		protected readonly Dictionary<ILabelElement, LabelPosition> elements = new Dictionary<ILabelElement, LabelPosition>();
		
		/// <summary>
		/// The offsets of the line positions, kept apart from X and Y, which GetElements overwrites.
		/// </summary>
		readonly Dictionary<ILabelElement, Point> lineOffsets = new Dictionary<ILabelElement, Point>();
		
		public abstract BarcodeElement CreateBarcodeElement();
		
		public abstract TextElement CreateTextElement();
		
		public abstract BorderElement CreateBorderElement(int x, int y, int h, int w);
			
		public IEnumerable<ILabelElement> GetElements(int h, int w)
		{
			return GetElements(h, w, new object());
		}

		/// <summary>
		/// Hook called once per GetElements call, before any element is placed; the base does
		/// nothing.
		/// </summary>
		protected virtual void initBeforeGetElements(object point)
		{
		}
		
		public IEnumerable<ILabelElement> GetElements(int h, int w, object point)
		{
			var builder = new LabelBuilder(h, w);
			
			initBeforeGetElements(point);
			
			// Adding first makes the element current for the rule calls; Absolute entries fall
			// through the switch and keep their X and Y.
			foreach (var kvp in elements) {
				builder.Add(kvp.Key);
				switch (kvp.Value) {
					case LabelPosition.Center: builder.AtCenter(); break;
					case LabelPosition.HorizontalCenter: builder.AtHorizontalCenter(); break;
					case LabelPosition.VerticalCenter: builder.AtVerticalCenter(); break;
					// For line positions the offsets stored by AtLine are turned into absolute
					// values here; the offsets stay, so a later call places the element alike.
					case LabelPosition.NextLine: builder.AtNextLine(lineOffsets[kvp.Key].X, lineOffsets[kvp.Key].Y); break;
					case LabelPosition.PrevLine: builder.AtPrevLine(lineOffsets[kvp.Key].X, lineOffsets[kvp.Key].Y); break;
					// Fill keeps the margin stored in X and Y on each side of the label.
					case LabelPosition.Fill: builder.At(kvp.Key.X, kvp.Key.Y, builder.Height - 2 * kvp.Key.Y, builder.Width - 2 * kvp.Key.X); break;
				}
				
			}
			
			return builder.Elements;
		}
		
		/// <summary>
		/// Target of the rule calls; they do nothing until Add sets it.
		/// </summary>
		ILabelElement lastElement;

		public LabelExpresionBuilder Add(ILabelElement element)
		{
			elements.Add(element, LabelPosition.Absolute);
			lastElement = element;
			return this;
		}
		
		LabelExpresionBuilder AtPosition(LabelPosition pos)
		{
			if (lastElement != null)
				elements[lastElement] = pos;
			
			return this;
		}
		
		public LabelExpresionBuilder AtCenter()
		{
			return AtPosition(LabelPosition.Center);
		}
		
		public LabelExpresionBuilder AtVerticalCenter(int x)
		{
			if (lastElement != null) {
				lastElement.X = x;
				elements[lastElement] = LabelPosition.VerticalCenter;
			}
			
			return this;
			
		}
		
		public LabelExpresionBuilder AtHorizontalCenter(int y)
		{
			if (lastElement != null) {
				lastElement.Y = y;
				elements[lastElement] = LabelPosition.HorizontalCenter;
			}

			return this;
		}
		
		/// <summary>
		/// Keeps the rule: these values are final for Absolute, margins for Fill and offsets for
		/// line rules, and the centered axes are replaced later.
		/// </summary>
		public LabelExpresionBuilder At(int x, int y)
		{
			if (lastElement != null) {
				lastElement.X = x;
				lastElement.Y = y;
				// On a line position the coordinates are its offsets.
				if (lineOffsets.ContainsKey(lastElement))
					lineOffsets[lastElement] = new Point(x, y);
			}
			
			return this;
		}
		
		public LabelExpresionBuilder AtNextLine()
		{
			return AtLine(0, 0, LabelPosition.NextLine);
		}
		
		public LabelExpresionBuilder AtNextLine(int yOffset)
		{
			return AtLine(0, yOffset, LabelPosition.NextLine);
		}
		
		public LabelExpresionBuilder AtNextLine(int xOffset, int yOffset)
		{
			return AtLine(xOffset, yOffset, LabelPosition.NextLine);
		}
		
		
		/// <summary>
		/// The lineOffsets entry made here is what lets a later At(x, y) rewrite the offsets.
		/// </summary>
		LabelExpresionBuilder AtLine(int xOffset, int yOffset, LabelPosition pos)
		{
			
			if (lastElement != null) {
				elements[lastElement] = pos;
				lineOffsets[lastElement] = new Point(xOffset, yOffset);
				lastElement.X = xOffset;
				lastElement.Y = yOffset;
			}
			
			return this;			
		}
		
		public LabelExpresionBuilder AtPrevLine()
		{
			return AtLine(0, 0, LabelPosition.PrevLine);
		}
		
		public LabelExpresionBuilder AtPrevLine(int yOffset)
		{
			return AtLine(0, yOffset, LabelPosition.PrevLine);
		}
		
		public LabelExpresionBuilder AtPrevLine(int xOffset, int yOffset)
		{
			return AtLine(xOffset, yOffset, LabelPosition.PrevLine);
		}		

		public LabelExpresionBuilder BarcodeElement(string value)
		{
			var el = CreateBarcodeElement();
			el.Data = value;
			Add(el);
			return this;
		}
		
		public LabelExpresionBuilder TextElement(string value)
		{
			var el = CreateTextElement();
			el.Data = value;
			Add(el);
			return this;
		}
		
		public LabelExpresionBuilder BorderElement(int x, int y, int h, int w)
		{
			Add(CreateBorderElement(x, y, h, w));
			return this;
		}
		
		public LabelExpresionBuilder BorderElement()
		{
			Add(CreateBorderElement(0, 0, 0, 0)).AtPosition(LabelPosition.Fill);
			return this;
		}
		
		/// <summary>
		/// Margin 5 on a label 200 wide and 100 high gives X 5, Y 5, width 190, height 90.
		/// </summary>
		public LabelExpresionBuilder BorderElement(int margin)
		{
			// The margin is stored in X and Y, and Fill later keeps it on each side.
			Add(CreateBorderElement(margin, margin, 0, 0)).AtPosition(LabelPosition.Fill);
			return this;
		}
	}
}
