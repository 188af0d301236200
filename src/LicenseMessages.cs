/// <summary>
/// Holds the format strings and titles used when logging failed reads and writes of license files;
/// all start empty and are public fields that other code can assign.
/// </summary>
internal static class LicenseMessages
{
    public static string ReadFailedFormat;
    public static string ReadFailedTitle;
    public static string GenericErrorMessage;
    public static string FallbackMessage;
    public static string DefaultLogTitle;
    public static string WriteFailedFormat;
    public static string WriteFailedTitle;

    static LicenseMessages()
    {
        ReadFailedFormat = string.Empty;
        ReadFailedTitle = string.Empty;
        GenericErrorMessage = string.Empty;
        FallbackMessage = string.Empty;
        DefaultLogTitle = string.Empty;
        WriteFailedFormat = string.Empty;
        WriteFailedTitle = string.Empty;
    }
}
