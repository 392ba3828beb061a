namespace lanneren.Engine
{
    public partial class Functions
    {
        /// <summary>
        /// The catalogue's instruction lines for an app (the apps page's instruction panel), one per
        /// line, in the language given; empty when offline or when the app has none.
        /// </summary>
        public string[] GetAppInstructions(string id, string lang)
        {
            string reply = Clean(Api("get_app_instructions", ("id", id ?? ""), ("lang", lang ?? "")));
            return reply.Length == 0
                ? System.Array.Empty<string>()
                : reply.Replace("\\n", "\n").Split('\n', System.StringSplitOptions.TrimEntries);
        }
    }
}
