/*
 * Checks the XElement extension readers: each returns null for a missing, empty or unparsable
 * element instead of throwing. The bool reader accepts only the given true and false texts, and
 * numbers are read in dot form whatever the thread culture. The write side is checked by reading
 * back what ConvertBoolToRotorGene3000String produces.
 */
using System.Globalization;
using System.Threading;
using System.Xml.Linq;
using Utilities.XmlParsing;
using Xunit;

namespace Utilities.Tests
{
	public class XmlParsingTests
	{
		[Fact]
		public void MissingOrEmptyElementsGiveNull()
		{
			// Empty has no text and Bad is not a number, so every typed read of them gives null;
			// Point appears twice.
			var cycle = XElement.Parse("<Cycle><RepeatCount>40</RepeatCount><Name>A</Name><Empty/><Bad>x1</Bad>" +
				"<Point>1</Point><Point>2</Point></Cycle>");

			Assert.Equal(40, cycle.GetElementIntValue("RepeatCount"));
			Assert.Equal("A", cycle.GetElementStringValue("Name"));
			Assert.Equal(2, System.Linq.Enumerable.Count(cycle.GetElementsByName("Point")));
			Assert.Null(cycle.GetElementByName("Profile"));
			Assert.Empty(cycle.GetElementsByName("Profile"));
			Assert.Null(cycle.GetElementStringValue("Profile"));
			Assert.Null(cycle.GetElementIntValue("Profile"));
			Assert.Null(cycle.GetElementIntValue("Empty"));
			Assert.Null(cycle.GetElementLongValue("Empty"));
			Assert.Null(cycle.GetElementDoubleValue("Empty"));
			Assert.Null(cycle.GetElementIntValue("Bad"));
			// A missing element gives null for bool as well, not false.
			Assert.Null(cycle.GetElementBoolValue("Profile", Utils.TrueValue, Utils.FalseValue));
		}

		[Fact]
		public void BoolTextsReadAndWriteTheFileForm()
		{
			var channel = XElement.Parse("<RawChannel><Hidden>True</Hidden><UserChannel>False</UserChannel><Other>yes</Other></RawChannel>");

			Assert.True(channel.GetElementBoolValue("Hidden", Utils.TrueValue, Utils.FalseValue));
			Assert.False(channel.GetElementBoolValue("UserChannel", Utils.TrueValue, Utils.FalseValue));
			// "yes" matches neither text, so it reads as null.
			Assert.Null(channel.GetElementBoolValue("Other", Utils.TrueValue, Utils.FalseValue));

			bool? unset = null;
			var written = new XElement("HoldCycle",
				new XElement("IsDenature", ((bool?)true).ConvertBoolToRotorGene3000String()),
				new XElement("Unset", Utils.ConvertBoolToRotorGene3000String(unset)));
			Assert.Equal("True", written.Element("IsDenature").Value);
			// Whatever text null converts to reads back as null.
			Assert.Null(written.GetElementBoolValue("Unset", Utils.TrueValue, Utils.FalseValue));
		}

		[Fact]
		public void NumbersAreReadWithADotUnderACommaCulture()
		{
			var culture = Thread.CurrentThread.CurrentCulture;
			// This culture uses a comma as its decimal separator.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
			try
			{
				var settings = XElement.Parse("<NormalisationSettings><NormaliseNTCPercentage>12.5</NormaliseNTCPercentage>" +
					"<ID>3000000000</ID><Algorithm>-1</Algorithm><Comma>12,5</Comma></NormalisationSettings>");

				Assert.Equal(12.5, settings.GetElementDoubleValue("NormaliseNTCPercentage"));
				// 3000000000 is beyond int's range, hence the long reader.
				Assert.Equal(3000000000L, settings.GetElementLongValue("ID"));
				Assert.Equal(-1, settings.GetElementIntValue("Algorithm"));
				// The comma form is refused, so parsing does not follow the thread culture.
				Assert.Null(settings.GetElementDoubleValue("Comma"));
			}
			finally
			{
				// Restoring the culture keeps later tests on this thread on the one they started
				// with.
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}
	}
}
