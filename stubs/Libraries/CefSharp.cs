// Stand-in for the CefSharp types that CefSharpShared names (CefSharp is served by no registry here).
using System;

namespace CefSharp
{
    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Path { get; set; }
        public string Domain { get; set; }
    }

    public enum MouseButtonType
    {
        Left,
        Middle,
        Right
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public string Address { get; }

        public AddressChangedEventArgs(string address)
        {
            this.Address = address;
        }
    }
}

namespace CefSharp.OffScreen
{
    public class OnPaintEventArgs : EventArgs
    {
    }
}
