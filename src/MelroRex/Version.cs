/// <summary>
/// Version string logged at service start and sent to each new client.
/// </summary>
internal static class HelperVersion
{
    public const string Value = "1.4.0";
}
