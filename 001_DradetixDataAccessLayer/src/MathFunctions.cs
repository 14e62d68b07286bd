/*
 * Rounds half up to a number of decimal places: it scales by a power of ten, adds 0.5 and floors.
 */
using System;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for MathFunctions.
	/// </summary>
	public class MathFunctions
	{
		public static double Round (double x)
		{
			return Round(x, 0);
		}
		public static double Round (double x, int decimalPlaces)
		{
			double y = Math.Pow (10, decimalPlaces);
			// Ties go up: 2.5 gives 3 and -2.5 gives -2, unlike the default ties-to-even of
			// Math.Round.
			return Math.Floor((x * y) + 0.5 ) /  y;
		}
	}
}
