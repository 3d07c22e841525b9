/*
 * Lists the ten index fields a filter can test; RequestFilter maps each one to its query key.
 */
namespace CefSharpShared.Crawling.CommonCrawl
{
    public enum FilterFieldName
    {
        Digest,
        FileName,
        Length,
        Mime,
        MimeDetected,
        Offset,
        Status,
        Timestamp,
        Url,
        UrlKey
    }
}
