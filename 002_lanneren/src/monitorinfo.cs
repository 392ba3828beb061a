/*
 * Builds one text line per screen from Screen.AllScreens, holding its 1-based number, resolution,
 * position and a primary-screen marker, and also writes each line to the console.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace lanneren
{
    public static class MonitorInfo
    {
		public static string[] GetMonitorDescriptions()
		{
			return Screen.AllScreens.Select((screen, index) =>
			{
				string number = $"{index + 1}";
				string resolution = $"{screen.Bounds.Width}x{screen.Bounds.Height}";
				string position = $"@ {screen.Bounds.X},{screen.Bounds.Y}";
				string primary = screen.Primary ? "(Monitor główny)" : "";
				Console.WriteLine(number + ": " + resolution + " " + position + " " + primary);
				// Trim drops the trailing space left when the screen is not primary.
				return $"{number}: {resolution} {position} {primary}".Trim();
			}).ToArray();
		}
    }
}
