/*
 * Turns a stack frame into a readable note of the method that logged an entry and where it sits in
 * the source. MethodName is the type's full name, two colons and the method signature. Location is
 * a shortened file name with a line number or IL offset, and ToString joins the two.
 */
using System;
using System.Diagnostics;

using System.Reflection;

namespace DALTALIX.Log
{
    public class MethodLogged
    {
        public MethodLogged()
        {
        }

        public MethodLogged(StackFrame frame)
        {
            if (frame != null)
            {
                MethodBase method = frame.GetMethod();
                if (method != null)
                {
                    // ReflectedType is preferred, and DeclaringType is used only when it is null.
                    // With neither, both properties stay null.
                    Type type = method.ReflectedType ?? method.DeclaringType;

                    if (type != null)
                    {
                        MethodName = (type.FullName ?? Unknown) + "::" + (GetSignature(method.ToString()) ?? Unknown);
                        Location = GetLocation(frame, method);
                    }
                }
            }
        }

        public static string GetSignature(string name)
        {
            // Drops everything up to the first space, which is the return type in
            // MethodBase.ToString, so "Void Run(Int32)" becomes "Run(Int32)". With no space,
            // IndexOf gives -1 and the whole string is kept.
            return name.Substring(name.IndexOf(' ') + 1);
        }

        public static string GetLocation(StackFrame frame, MethodBase method)
        {
            int offset = frame.GetFileLineNumber();

            // Zero means the frame has no line information, so the IL offset is shown instead.
            if (offset == 0)
            {
                offset = frame.GetILOffset();
            }

            string file = frame.GetFileName();

            if (file == null)
            {
                if (method.Module != null)
                {
                    file = method.Module.Name ?? Unknown;
                }
                else
                {
                    file = Unknown;
                }
            }

            return ShortenPath(file) + "@" + offset;
        }

        public string MethodName
        {
            get;
            set;
        }

        public string Location
        {
            get;
            set;
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Location))
            {
                return (MethodName ?? Unknown) + " in " + Location;
            }

            return MethodName ?? Unknown;
        }

        static string ShortenPath(string path)
        {
            path = path ?? "";
            // Keeps what follows the first backslash after "\ZESM", so "C:\src\ZESM\Engine\Log.cs"
            // becomes "Engine\Log.cs". Without "\ZESM" the search starts at 0 and only the part up
            // to the first backslash is dropped.
            return path.Substring(path.IndexOf("\\", path.IndexOf("\\ZESM") + 1) + 1);
        }

        const string Unknown = "<unknown>";
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property |
    AttributeTargets.Interface, AllowMultiple = false)]
    public class SkipStackAttribute : Attribute
    {
        public SkipStackAttribute()
        {
        }
    }
}
