using CalculationLib;

namespace DeviceDriverLib
{
	public static class DeviceDriverHelper
	{
		/// <summary>
		/// Copies a point without its results: the copy gets an empty result context.
		/// </summary>
		public static PointInfo CopyPoint(PointInfo point)
		{
			return new PointInfo
			{
				Position = point.Position,
				PositionName = point.PositionName,
				Name = point.Name,
				PointType = point.PointType,
				Color = point.Color,
				PointResults = new PointContext()
			};
		}

		/// <summary>
		/// Copies the value stored under a name, if the source has one.
		/// </summary>
		public static void CopyValue(ChannelContext source, ChannelContext destination, string name)
		{
			object value;
			if (source.Values.TryGetValue(name, out value))
				destination.Values[name] = value;
		}
	}
}
