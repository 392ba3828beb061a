/*
 * Holds settings as plain strings: start and off times, a temperature step, and fan values for
 * CPU, HDD and three case fans.
 */
using System.Windows;

namespace lanneren.Models
{
    public class AppData
    {
        public string startTime      { get; set; }
        public string offTime        { get; set; }
        public string stepTemp       { get; set; }
        public string cpuFan         { get; set; }
        public string hddFan         { get; set; }
        public string case1Fan       { get; set; }
        public string case2Fan       { get; set; }
        public string case3Fan       { get; set; }

        /// <summary>
        /// Returns the given object's startTime unchanged.
        /// </summary>
        public static string LoadAnyProfileXml(AppData appData)
        {
            return appData.startTime;
        }
    }
}
