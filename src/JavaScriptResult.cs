namespace CefSharpShared
{
    /// <summary>
    /// Outcome holder: a Success flag, the returned Result and a Message.
    /// </summary>
    public class JavaScriptResult
    {
        public bool Success { get; set; }

        public object Result { get; set; }

        public string Message { get; set; }
    }
}
