// Stand-in for the larger program's Utilities library: actions that the TreeLanguage runtime runs on its stack.
// An action is built now and run later by StackMonad.Run; it ends with a value, an error or nothing (Empty).
using System;
using System.Runtime.ExceptionServices;

namespace Utilities
{
    public interface IStackAction<out T>
    {
    }

    // What a running action is given: the object handed to StackMonad.Run.
    public sealed class StackContext
    {
        public object UserContext { get; }

        public StackContext(object userContext)
        {
            this.UserContext = userContext;
        }
    }

    public static class StackMonad
    {
        private interface IRunnable
        {
            object Run(StackContext context);
        }

        private sealed class StackAction<T> : IStackAction<T>, IRunnable
        {
            private readonly Func<StackContext, T> Body;

            public StackAction(Func<StackContext, T> body)
            {
                this.Body = body;
            }

            public object Run(StackContext context)
            {
                return this.Body(context);
            }
        }

        // Thrown through the run when an action ends with no value.
        private sealed class EmptyException : Exception
        {
        }

        private static T RunInside<T>(IStackAction<T> action, StackContext context)
        {
            return (T)((IRunnable)action).Run(context);
        }

        public static IMaybe<T> Run<T>(IStackAction<T> action, object userContext)
        {
            try
            {
                return Maybe.Just(RunInside(action, new StackContext(userContext)));
            }
            catch (EmptyException)
            {
                return Maybe.Nothing<T>();
            }
        }

        public static IStackAction<T> Complete<T>(T value)
        {
            return new StackAction<T>(_ => value);
        }

        public static IStackAction<T> Fail<T>(Exception error)
        {
            return new StackAction<T>(_ =>
            {
                ExceptionDispatchInfo.Capture(error).Throw();
                return default(T);
            });
        }

        public static IStackAction<T> Empty<T>()
        {
            return new StackAction<T>(_ => throw new EmptyException());
        }

        public static IStackAction<TResult> Continue<T, TResult>(IStackAction<T> action, Func<T, IStackAction<TResult>> next)
        {
            return new StackAction<TResult>(context => RunInside(next(RunInside(action, context)), context));
        }

        public static IStackAction<T> Cast<T>(IStackAction<object> action)
        {
            return new StackAction<T>(context => (T)RunInside(action, context));
        }

        public static IStackAction<T> Do<T>(IStackAction<T> action, Action<T> sideEffect)
        {
            return new StackAction<T>(context =>
            {
                var value = RunInside(action, context);
                sideEffect(value);
                return value;
            });
        }

        public static IStackAction<T> Finally<T>(IStackAction<T> action, Action always)
        {
            return new StackAction<T>(context =>
            {
                try
                {
                    return RunInside(action, context);
                }
                finally
                {
                    always();
                }
            });
        }

        public static IStackAction<T> Replace<T>(Func<IStackAction<T>> build)
        {
            return new StackAction<T>(context => RunInside(build(), context));
        }

        public static IStackAction<T> Replace<T>(Func<Void, StackContext, IStackAction<T>> build)
        {
            return new StackAction<T>(context => RunInside(build(Void.Instance, context), context));
        }

        public static IStackAction<TResult> Select<T, TResult>(this IStackAction<T> action, Func<T, TResult> selector)
        {
            return new StackAction<TResult>(context => selector(RunInside(action, context)));
        }
    }
}
