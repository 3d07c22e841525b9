/*
 * Declares a public enum of six named constants, from HTML to URL.
 */
namespace CefSharpShared
{
    public enum BuiltInExtractorNames
    {
        HTML,
        Text,
        Link,
        Path,
        Tag,
        URL,
    }
}
