/// <summary>
/// Holds constants recording the processing tool and plugin version strings.
/// </summary>
internal class LauncherPatcher_ProcessedByFody
{
    internal const string FodyVersion = "6.8.2.0";
    internal const string Costura = "6.0.0";
}
