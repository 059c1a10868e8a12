using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Utilities.XmlParsing
{
	/// <summary>
	/// Reads the child elements of a container by name. A missing element, and for numbers and
	/// booleans an empty or unreadable one, gives null. Numbers are read with a dot as the decimal
	/// separator, whatever the culture.
	/// </summary>
	public static class XContainerExtensions
	{
		public static XElement GetElementByName(this XContainer container, string name)
		{
			return container.Element(name);
		}

		public static IEnumerable<XElement> GetElementsByName(this XContainer container, string name)
		{
			return container.Elements(name);
		}

		public static string GetElementStringValue(this XContainer container, string name)
		{
			var element = container.Element(name);
			return element == null ? null : element.Value;
		}

		public static int? GetElementIntValue(this XContainer container, string name)
		{
			int result;
			return int.TryParse(container.GetElementStringValue(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : (int?)null;
		}

		public static long? GetElementLongValue(this XContainer container, string name)
		{
			long result;
			return long.TryParse(container.GetElementStringValue(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : (long?)null;
		}

		public static double? GetElementDoubleValue(this XContainer container, string name)
		{
			double result;
			return double.TryParse(container.GetElementStringValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : (double?)null;
		}

		/// <summary>
		/// True for trueValue, false for falseValue (compared without case), null for any other text
		/// or a missing element.
		/// </summary>
		public static bool? GetElementBoolValue(this XContainer container, string name, string trueValue, string falseValue)
		{
			var value = container.GetElementStringValue(name);
			if (value == null)
			{
				return null;
			}
			value = value.Trim();
			if (string.Equals(value, trueValue, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			if (string.Equals(value, falseValue, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			return null;
		}

		/// <summary>
		/// Gives the container back the children that were read, in their order: each read element of
		/// a name that the container now holds takes the next one of that name written there, or goes
		/// when no more were written; the others stay as read. Written ones left over go at the end.
		/// </summary>
		public static void KeepUnmodelled(this XContainer container, IEnumerable<XElement> read)
		{
			var written = container.Elements().ToList();
			var children = new List<XElement>();
			foreach (var element in read)
			{
				if (written.All(o => o.Name != element.Name))
				{
					children.Add(element);
					continue;
				}
				var next = written.FirstOrDefault(o => o.Name == element.Name && !children.Contains(o));
				if (next != null)
				{
					children.Add(next);
				}
			}
			children.AddRange(written.Except(children));
			container.RemoveNodes();
			container.Add(children);
		}
	}
}
