internal class RuntimeFlags
{
    internal static bool Enabled;
}
