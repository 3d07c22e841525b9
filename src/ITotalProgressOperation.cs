/*
 * Declares a single Increment method for counting progress steps.
 */
namespace CefSharpShared
{
    public interface ITotalProgressOperation
    {
        void Increment();
    }
}
