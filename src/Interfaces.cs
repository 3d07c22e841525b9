/*
 * Declares two disposable interfaces: one takes a percentage, the other exposes an integer Id.
 */
using System;

namespace CefSharpShared
{
    public interface IProgressOperation : IDisposable
    {
        void SetPercentage(int percentage);
    }

    public interface IPromise : IDisposable
    {
        int Id { get; }
    }
}
