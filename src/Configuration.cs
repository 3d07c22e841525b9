/*
 * Declares two three-member enums, PopupBehavior and ImageHandling, each ending in Block.
 */
namespace CefSharpShared
{
    public enum PopupBehavior
    {
        Navigate,
        Popup,
        Block
    }

    public enum ImageHandling
    {
        Default,
        Intercept,
        Block
    }
}
