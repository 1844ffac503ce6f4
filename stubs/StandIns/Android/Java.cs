/*
 * Stand-in for Mono.Android's Java.Lang.Object and Java.IO.File: the base of every Android object
 * and the file handle that Context's folder properties return.
 */
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            System.IO.Directory.CreateDirectory(path);
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer,
    }
}
