/*
 * Comparison kinds. Compile writes Equal as '=', Match as '~' and Contain with no marker.
 */
namespace CefSharpShared.Crawling.CommonCrawl
{
    public enum FilterType
    {
        Contain,
        Equal,
        Match
    }
}
