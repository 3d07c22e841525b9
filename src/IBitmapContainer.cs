/*
 * A disposable holder that exposes a System.Drawing Bitmap through a read-only property.
 */
using System;
using System.Drawing;

namespace CefSharpShared
{
    public interface IBitmapContainer : IDisposable
    {
        Bitmap Bitmap { get; }
    }
}
