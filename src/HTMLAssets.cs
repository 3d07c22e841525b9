namespace CefSharpShared
{
    /// <summary>
    /// Static holder for asset constants; it has no instances.
    /// </summary>
    public static class HTMLAssets
    {
        // The address under which the program that hosts the browser serves its HTML assets.
        public const string __baseURL = "http://assets.gatherspace/";
    }
}
