// Stand-in for the types of the larger program's TreeLanguage script runtime that CefSharpShared names.
// The runtime itself is not rebuilt: its caller hands in the context, the logger and the functions.
using System.IO;
using Utilities;

namespace TreeLanguage.Core
{
    public interface ILogger
    {
        string ErrorDataPath { get; }

        void Log(LogType type, string message);
    }
}

namespace TreeLanguage.Core.Runtime
{
    public interface ILambdaValue
    {
    }

    public sealed class LambdaBoolean : ILambdaValue
    {
        public bool Value { get; }

        public LambdaBoolean(bool value)
        {
            this.Value = value;
        }
    }

    public interface ILambdaFunction : ILambdaValue
    {
        IStackAction<ILambdaValue> ApplyToSingle(ILambdaValue argument);
    }

    public interface ILambdaNullable<out T> : ILambdaValue
    {
        IStackAction<LambdaBoolean> IsNil { get; }

        IStackAction<T> Value { get; }
    }

    public interface IContext
    {
        TreeLanguage.Core.ILogger Logger { get; }
    }
}

namespace TreeLanguage.Utils
{
    public static class FileUtils
    {
        // Creates the first file that does not exist yet among path, "name (2).ext", "name (3).ext", … and returns its name.
        public static string CreateNextAvailableFile(string path)
        {
            var directory = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            Directory.CreateDirectory(directory);

            for (var i = 1; ; i++)
            {
                var candidate = i == 1 ? path : Path.Combine(directory, $"{name} ({i}){extension}");
                try
                {
                    using (new FileStream(candidate, FileMode.CreateNew))
                    {
                        return candidate;
                    }
                }
                catch (IOException) when (File.Exists(candidate))
                {
                }
            }
        }
    }
}
