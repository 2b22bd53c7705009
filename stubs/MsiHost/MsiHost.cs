// Stand-in for Windows Installer (msiexec) and its custom action server: it starts a custom action
// through the installer library's own entry and serves the action's session calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Deployment.WindowsInstaller;

namespace MsiHost
{
    public static class Program
    {
        static readonly Dictionary<string, string> properties = new Dictionary<string, string>();
        static readonly Dictionary<int, string[]> records = new Dictionary<int, string[]>();
        static readonly IntPtr response = Marshal.AllocHGlobal(8 * IntPtr.Size);
        static Delegate remote;
        static int nextHandle = 2;

        // MsiHost.exe Assembly!Namespace.Class.Method [NAME=value ...]
        public static int Main(string[] args)
        {
            properties.Clear();
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                properties[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
            }
            Assembly library = typeof(Session).Assembly;
            remote = Delegate.CreateDelegate(library.GetType("Microsoft.Deployment.WindowsInstaller.MsiRemoteInvoke"),
                typeof(Program).GetMethod("Invoke"));
            int result = (int)library.GetType("Microsoft.Deployment.WindowsInstaller.CustomActionProxy")
                .GetMethod("InvokeCustomAction", new[] { typeof(int), typeof(string), typeof(IntPtr) })
                .Invoke(null, new object[] { 1, args[0], Marshal.GetFunctionPointerForDelegate(remote) });
            Console.WriteLine((ActionResult)result);
            return result;
        }

        // Each request and response field is a type code and, at IntPtr.Size, its value.
        static int Int(IntPtr buffer, int field)
        {
            return Marshal.ReadInt32(buffer, (2 * field + 1) * IntPtr.Size);
        }

        static string Str(IntPtr buffer, int field)
        {
            return Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, (2 * field + 1) * IntPtr.Size));
        }

        public static void Invoke(int id, IntPtr request, out IntPtr result)
        {
            int ret = 0;
            switch (id)
            {
                case 1: // MsiCloseHandle
                    records.Remove(Int(request, 0));
                    break;
                case 2: // MsiCreateRecord
                    ret = nextHandle++;
                    records[ret] = new string[Int(request, 0) + 1];
                    break;
                case 18: // MsiGetProperty
                    string value;
                    properties.TryGetValue(Str(request, 1), out value);
                    Marshal.WriteInt32(response, 2 * IntPtr.Size, 31);
                    Marshal.WriteIntPtr(response, 3 * IntPtr.Size, Marshal.StringToHGlobalUni(value ?? ""));
                    break;
                case 22: // MsiProcessMessage
                    // Only field 0 of the record is printed as is, while Windows Installer would
                    // format it as a template filled from the record's other fields.
                    Console.WriteLine((InstallMessage)(Int(request, 1) & 0xFF000000) + ": " + records[Int(request, 2)][0]);
                    break;
                case 25: // MsiRecordGetFieldCount
                    ret = records[Int(request, 0)].Length - 1;
                    break;
                case 32: // MsiRecordSetString
                    records[Int(request, 0)][Int(request, 1)] = Str(request, 2);
                    break;
                // Windows Installer serves every session function a custom action can call; this
                // stub answers any function id not listed here with error 120 and a console line.
                default:
                    Console.WriteLine("MsiHost does not serve function id " + id);
                    ret = 120; // ERROR_CALL_NOT_IMPLEMENTED
                    break;
            }
            Marshal.WriteInt32(response, 3);
            Marshal.WriteInt32(response, IntPtr.Size, ret);
            result = response;
        }
    }
}
