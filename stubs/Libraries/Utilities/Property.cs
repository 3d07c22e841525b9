// Stand-in for the larger program's Utilities library: observable values.
// Subscribe calls the observer with the current value, then on each change.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utilities
{
    public interface IPropertySource<out T>
    {
        T Value { get; }

        IDisposable Subscribe(Action<T> observer);
    }

    public interface IProperty<T> : IPropertySource<T>
    {
        new T Value { get; set; }
    }

    public static class Property
    {
        private sealed class ValueProperty<T> : IProperty<T>
        {
            private readonly List<Action<T>> Observers = new List<Action<T>>();
            private T CurrentValue;

            public ValueProperty(T value)
            {
                this.CurrentValue = value;
            }

            public T Value
            {
                get
                {
                    lock (this.Observers)
                    {
                        return this.CurrentValue;
                    }
                }

                set
                {
                    Action<T>[] observers;
                    lock (this.Observers)
                    {
                        if (EqualityComparer<T>.Default.Equals(this.CurrentValue, value))
                        {
                            return;
                        }

                        this.CurrentValue = value;
                        observers = this.Observers.ToArray();
                    }

                    foreach (var observer in observers)
                    {
                        observer(value);
                    }
                }
            }

            public IDisposable Subscribe(Action<T> observer)
            {
                T value;
                lock (this.Observers)
                {
                    this.Observers.Add(observer);
                    value = this.CurrentValue;
                }

                observer(value);

                return ExplicitDisposable.Create(() =>
                {
                    lock (this.Observers)
                    {
                        this.Observers.Remove(observer);
                    }
                });
            }
        }

        public static IProperty<T> FromValue<T>(T value)
        {
            return new ValueProperty<T>(value);
        }
    }

    public static class PropertySource
    {
        // A source computed from others: its value is read through, and its subscription subscribes to them.
        private sealed class DerivedSource<T> : IPropertySource<T>
        {
            private readonly Func<T> Read;
            private readonly Func<Action<T>, IDisposable> SubscribeTo;

            public DerivedSource(Func<T> read, Func<Action<T>, IDisposable> subscribeTo)
            {
                this.Read = read;
                this.SubscribeTo = subscribeTo;
            }

            public T Value => this.Read();

            public IDisposable Subscribe(Action<T> observer)
            {
                return this.SubscribeTo(observer);
            }
        }

        public static IPropertySource<T> Return<T>(T value)
        {
            return new DerivedSource<T>(() => value, observer =>
            {
                observer(value);
                return ExplicitDisposable.Empty;
            });
        }

        public static IPropertySource<TResult> SelectMany<T, TResult>(IPropertySource<T> source, Func<T, IPropertySource<TResult>> selector)
        {
            return new DerivedSource<TResult>(
                () => selector(source.Value).Value,
                observer =>
                {
                    var key = new object();
                    IDisposable inner = null;
                    var outer = source.Subscribe(value =>
                    {
                        lock (key)
                        {
                            inner?.Dispose();
                            inner = selector(value).Subscribe(observer);
                        }
                    });

                    return ExplicitDisposable.Create(() =>
                    {
                        outer.Dispose();
                        lock (key)
                        {
                            inner?.Dispose();
                        }
                    });
                });
        }

        public static IPropertySource<TResult> SelectManyNonNull<T, TResult>(IPropertySource<T> source, Func<T, IPropertySource<TResult>> selector)
            where T : class
        {
            return SelectMany(source, value => value == null ? Return(default(TResult)) : selector(value));
        }

        public static IPropertySource<TResult> Merge<T1, T2, T3, T4, TResult>(
            IPropertySource<T1> first,
            IPropertySource<T2> second,
            IPropertySource<T3> third,
            IPropertySource<T4> fourth,
            Func<T1, T2, T3, T4, TResult> combine)
        {
            Func<TResult> read = () => combine(first.Value, second.Value, third.Value, fourth.Value);

            return new DerivedSource<TResult>(read, observer =>
            {
                var subscribed = false;
                Action changed = () =>
                {
                    if (subscribed)
                    {
                        observer(read());
                    }
                };

                var subscriptions = new DisposableSet();
                subscriptions.AddRange(
                    first.Subscribe(_ => changed()),
                    second.Subscribe(_ => changed()),
                    third.Subscribe(_ => changed()),
                    fourth.Subscribe(_ => changed()));
                subscribed = true;
                observer(read());

                return subscriptions;
            });
        }
    }
}
