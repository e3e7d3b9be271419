using AldeVel.Transport;
using System;
using System.Collections.Concurrent;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AldeVel
{
    internal interface IClipboardCommands
    {
        Task<T> Call<T>(object command);
    }

    internal interface IFileClipboard
    {
        uint Sequence { get; }
        IntPtr Window { get; }
        string Title(IntPtr window);
        string[] Files();
        bool Received();
        void SetFiles(string[] paths);
        string Text();
        void SetText(string text);
        uint MarkPending(string id);
        bool IsPending(string id, uint sequence);
        void Clear();
        string[] Prepare(string archive);
        bool IsAccepted(string id, uint sequence);
    }

    [ComImport, Guid("00000121-0000-0000-C000-000000000046"), ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDropSource
    {
        [PreserveSig] int QueryContinueDrag([MarshalAs(UnmanagedType.Bool)] bool escape, uint keys);
        [PreserveSig] int GiveFeedback(uint effect);
    }

    [ComImport, Guid("3D8B0590-F691-11D2-8EA9-006097DF5BD4"), ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDataObjectAsyncCapability
    {
        void SetAsyncMode([MarshalAs(UnmanagedType.Bool)] bool value);
        void GetAsyncMode([MarshalAs(UnmanagedType.Bool)] out bool value);
        void StartOperation(IntPtr reserved);
        void InOperation([MarshalAs(UnmanagedType.Bool)] out bool value);
        void EndOperation(int result, IntPtr reserved, uint effects);
    }
}
