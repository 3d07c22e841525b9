// Stand-in for the larger program's Utilities library: an optional value and a value-or-error.
using System;
using System.Runtime.ExceptionServices;

namespace Utilities
{
    public interface IMaybe<out T>
    {
        bool HasValue { get; }

        T Value { get; }
    }

    public static class Maybe
    {
        private sealed class Some<T> : IMaybe<T>
        {
            public bool HasValue => true;

            public T Value { get; }

            public Some(T value)
            {
                this.Value = value;
            }
        }

        private sealed class None<T> : IMaybe<T>
        {
            public static readonly None<T> Instance = new None<T>();

            public bool HasValue => false;

            public T Value => throw new InvalidOperationException("The maybe has no value.");
        }

        public static IMaybe<T> Just<T>(T value)
        {
            return new Some<T>(value);
        }

        public static IMaybe<T> Nothing<T>()
        {
            return None<T>.Instance;
        }

        public static IMaybe<TResult> Select<T, TResult>(this IMaybe<T> maybe, Func<T, TResult> selector)
        {
            return maybe.HasValue ? Just(selector(maybe.Value)) : Nothing<TResult>();
        }

        public static T Else<T>(this IMaybe<T> maybe, Func<T> otherwise)
        {
            return maybe.HasValue ? maybe.Value : otherwise();
        }
    }

    public interface IErrorMonad<out T>
    {
        // Throws the held error, if any.
        T Value { get; }

        Exception Error { get; }
    }

    public static class ErrorMonad
    {
        private sealed class Result<T> : IErrorMonad<T>
        {
            private readonly T HeldValue;

            public Exception Error { get; }

            public T Value
            {
                get
                {
                    if (this.Error != null)
                    {
                        ExceptionDispatchInfo.Capture(this.Error).Throw();
                    }

                    return this.HeldValue;
                }
            }

            public Result(T value, Exception error)
            {
                this.HeldValue = value;
                this.Error = error;
            }
        }

        public static IErrorMonad<T> Unit<T>(T value)
        {
            return new Result<T>(value, null);
        }

        public static IErrorMonad<T> Error<T>(Exception error)
        {
            return new Result<T>(default(T), error ?? throw new ArgumentNullException(nameof(error)));
        }
    }
}
