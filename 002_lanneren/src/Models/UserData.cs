/*
 * Holds system and CPU temperature values as strings.
 */
using System.Windows;

namespace lanneren.Models
{
    public class UserData
    {
        public string sys_temp { get; set; }
        public string cpu_temp { get; set; }
    }
}
