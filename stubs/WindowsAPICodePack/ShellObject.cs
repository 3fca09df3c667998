// STAND-IN, not the real library: the few members of the Windows shell property store that
// ImageScanning calls (/FSH). These machines have no shell property store, so the Comment
// property is kept with the file in its "user.xdg.comment" extended attribute through libc.
// Failures throw, as the real calls do, so the program's own catch paths apply.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject : IDisposable
    {
        private ShellObject(string path)
        {
            Properties = new ShellProperties(path);
        }

        public ShellProperties Properties { get; }

        public static ShellObject FromParsingName(string parsingName)
        {
            if (!System.IO.File.Exists(parsingName)) throw new System.IO.FileNotFoundException("No such file", parsingName);
            return new ShellObject(parsingName);
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public class PropertyKey
    {
        internal PropertyKey(string attributeName)
        {
            AttributeName = attributeName;
        }

        internal string AttributeName { get; }
    }

    public static class SystemProperties
    {
        public static class System
        {
            public static PropertyKey Comment { get; } = new PropertyKey("user.xdg.comment");
        }
    }

    public class ShellProperty<T>
    {
        internal ShellProperty(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class ShellProperties
    {
        private const int ENODATA = 61;
        private readonly string path;

        internal ShellProperties(string path)
        {
            this.path = path;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr getxattr(string path, string name, byte[] value, UIntPtr size);

        /// <summary>
        /// The property's text, or null when the file has none.
        /// </summary>
        public ShellProperty<T> GetProperty<T>(PropertyKey key)
        {
            long size = (long)getxattr(path, key.AttributeName, null, UIntPtr.Zero);
            if (size < 0 && Marshal.GetLastWin32Error() == ENODATA) return new ShellProperty<T>(default);
            if (size < 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            var value = new byte[size];
            size = (long)getxattr(path, key.AttributeName, value, (UIntPtr)value.Length);
            if (size < 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The attribute's text is cast to T, so only string (or object) works here; any other
            // T throws InvalidCastException, unlike the real store.
            return new ShellProperty<T>((T)(object)Encoding.UTF8.GetString(value, 0, (int)size));
        }

        public ShellPropertyWriter GetPropertyWriter()
        {
            return new ShellPropertyWriter(path);
        }
    }

    public class ShellPropertyWriter : IDisposable
    {
        private readonly string path;

        internal ShellPropertyWriter(string path)
        {
            this.path = path;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int setxattr(string path, string name, byte[] value, UIntPtr size, int flags);

        public void WriteProperty(PropertyKey key, object value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value?.ToString() ?? "");
            if (setxattr(path, key.AttributeName, bytes, (UIntPtr)bytes.Length, 0) != 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Close does nothing here, because WriteProperty already writes each value to the file;
        /// the real writer keeps changes until Close commits them.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose() => Close();
    }
}
