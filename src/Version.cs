namespace TsmWebService
{
    /// <summary>
    /// The service's version, read from its assembly.
    /// </summary>
    public static class Version
    {
        public static string String => typeof(Version).Assembly.GetName().Version.ToString();
    }
}
