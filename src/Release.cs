/// <summary>
/// Holds version constants; Sdk names the loader's runtime folder.
/// </summary>
internal static class Release
{
    internal const string Game="2.92.43";
    internal const string Sdk="1.0.3537.50";
}
