// Stand-in for the UnmanagedExports package (RGiesecke.DllExport), which NuGet does not serve here;
// its build step makes the native export table on Windows. This only lets [DllExport] compile.
using System;

namespace RGiesecke.DllExport
{
    [AttributeUsage(AttributeTargets.Method)]
    public class DllExportAttribute : Attribute
    {
    }
}
