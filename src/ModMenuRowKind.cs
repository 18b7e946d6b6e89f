namespace MioModdingApi
{
    /// <summary>The kind of Settings row an option is shown as.</summary>
    internal enum ModMenuRowKind
    {
        Choice,
        Button,
        Keybind,
    }
}
