/*
 * Two filter modes. Compile prefixes DoesNot with '!' and Does with nothing.
 */
namespace CefSharpShared.Crawling.CommonCrawl
{
    public enum FilterMode
    {
        Does,
        DoesNot
    }
}
