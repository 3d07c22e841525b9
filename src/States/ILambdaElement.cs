/*
 * An ILambdaValue that also exposes an IState through its State property.
 */
using static CefSharpShared.States.RecordingBrowser;
using TreeLanguage.Core.Runtime;

namespace CefSharpShared.States
{
    public interface ILambdaElement : ILambdaValue
    {
        IState State { get; }
    }
}
