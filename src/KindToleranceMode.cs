/*
 * Three-valued public enum: None, WhenSingle and Always.
 */
namespace CefSharpShared
{
    public enum KindToleranceMode
    {
        None,
        WhenSingle,
        Always
    }
}
