/*
 * Two-valued public enum with members Browser and Everything.
 */
namespace CefSharpShared
{
    public enum ProxyScope
    {
        Browser,
        Everything
    }
}
