namespace Utilities.XmlParsing
{
	/// <summary>
	/// The boolean texts of the Rotor-Gene files.
	/// </summary>
	public static class Utils
	{
		public const string TrueValue = "True";

		public const string FalseValue = "False";

		/// <summary>
		/// TrueValue or FalseValue; null for null, which writes an empty element.
		/// </summary>
		public static string ConvertBoolToRotorGene3000String(this bool? value)
		{
			if (!value.HasValue)
			{
				return null;
			}
			return value.Value ? TrueValue : FalseValue;
		}
	}
}
