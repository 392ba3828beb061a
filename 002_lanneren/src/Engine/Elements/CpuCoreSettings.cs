/*
 * Pairs the game and background logical-processor index lists, which are serialized together as
 * JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using lanneren.Engine.Management;

namespace lanneren.Engine.Elements
{
    public class CpuCoreSettings
    {
        public List<int> GameCores { get; set; } = new List<int>();

        public List<int> BackgroundCores { get; set; } = new List<int>();
    }
}
