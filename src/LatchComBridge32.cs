/*
 * Runs as a 32-bit helper process that creates COM objects and ActiveX controls for a host and
 * drives them through a line protocol on stdin and stdout. A reader thread queues incoming lines,
 * and the STA main thread runs them one at a time in HandleCommand. HandleCommand keeps objects in
 * dictionaries keyed by integer ids and answers with OK or ERR lines whose text fields are Base64
 * UTF-8. COM events are either queued for POLLEVENTS or answered inline while POLLEVENTS pumps
 * messages, and an inline event then waits for EVENTDONE. Three other command-line modes show
 * property pages, render a preview bitmap, or inspect and register a Latch DLL, then exit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;

/// <summary>
/// Puente x86: carga OCX/DLL nativos y expone objetos COM tipados mediante stdin/stdout.
/// </summary>
class LatchComBridge32
{
    // Emula objeto IPropertyBag estándar en memoria preservando tipado nativo
    private class DictPropBag : IPropertyBag
    {
        /// <summary>
        /// Holds values as the boxed CLR types the marshaller hands to Write, so a Save followed by
        /// a Load gives the control the same variant types back. Names match regardless of case.
        /// </summary>
        public readonly Dictionary<string, object> Bag = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Answers a control's Load request. A known name returns 0 with its value. An unknown name
        /// sets pVar to null and returns a failure HRESULT. The error log pointer is not used.
        /// </summary>
        public int Read(string name, out object pVar, IntPtr pErr)
        {
            if (Bag.TryGetValue(name, out pVar))
                return 0;
            pVar = null;
            return unchecked((int)0x80070057);
        }

        /// <summary>
        /// Called by the control during Save for each property. A repeated name replaces the
        /// earlier value, so the bag keeps the last write.
        /// </summary>
        public int Write(string name, ref object pVar)
        {
            Bag[name] = pVar;
            return 0;
        }
    }

    /// <summary>
    /// Native entry points used by the message pumps, window parking, bitmap capture, DLL loading,
    /// event hookup and persistence code below.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern int GetClassNameA(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern uint MsgWaitForMultipleObjects(uint nCount, IntPtr[] pHandles, bool bWaitAll, uint dwMilliseconds, uint dwWakeMask);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentProcessId();

    [DllImport("oleaut32.dll", EntryPoint = "SysAllocString", CharSet = CharSet.Unicode)]
    private static extern IntPtr OleSysAllocString(string psz);

    [DllImport("oleaut32.dll", EntryPoint = "SysFreeString")]
    private static extern void OleSysFreeString(IntPtr bstr);

    [DllImport("oleaut32.dll", EntryPoint = "VariantClear")]
    private static extern int OleVariantClear(IntPtr pvarg);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern IntPtr CreateWindowExA(uint dwExStyle, string lpClassName, string lpWindowName,
        uint dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern int GetWindowLongA(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern int SetWindowLongA(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool UpdateWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateSolidBrush(uint crColor);

    [DllImport("user32.dll")]
    private static extern int FillRect(IntPtr hDC, ref RECT lprc, IntPtr hbr);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO pbmi, uint iUsage, out IntPtr ppvBits, IntPtr hSection, uint dwOffset);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetModuleHandleA(string lpModuleName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibraryExW(string lpLibFileName, IntPtr hFile, uint dwFlags);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(IntPtr hModule);

    [DllImport("kernel32.dll")]
    private static extern uint GetTickCount();

    [DllImport("atl.dll")]
    private static extern bool AtlAxWinInit();

    [DllImport("atl.dll")]
    private static extern int AtlAxGetControl(IntPtr h, out IntPtr pp);

    [DllImport("ole32.dll")]
    private static extern int OleInitialize(IntPtr pvReserved);

    [DllImport("ole32.dll")]
    private static extern void OleUninitialize();

    [DllImport("ole32.dll")]
    private static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool fDeleteOnRelease,
        [MarshalAs(UnmanagedType.Interface)] out System.Runtime.InteropServices.ComTypes.IStream ppstm);

    [DllImport("ole32.dll")]
    private static extern int GetHGlobalFromStream([MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IStream pstm,
        out IntPtr phglobal);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll")]
    private static extern UIntPtr GlobalSize(IntPtr hMem);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "EnableWindow")]
    private static extern bool Win32EnableWindow(IntPtr hWnd, bool bEnable);

    [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
    private static extern int OleCreatePropertyFrame(IntPtr hwndOwner, int x, int y,
        string lpszCaption, uint cObjects,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown)] object[] ppUnk,
        uint cPages, IntPtr pPageClsID, uint lcid, uint dwReserved, IntPtr pvReserved);

    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(IntPtr hProcess, IntPtr dwMinimumWorkingSetSize, IntPtr dwMaximumWorkingSetSize);

    /// <summary>
    /// Extended window styles, SetWindowPos flags and show commands that the parking helpers
    /// combine so host forms render without taking focus or showing in the taskbar.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint LWA_ALPHA = 0x00000002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;
    private const int SW_HIDE = 0;
    private const int SW_SHOWNA = 4;
    private const uint WM_PAINT = 0x000F;
    /// <summary>
    /// Private message posted to the window given by SET_NOTIFY_HWND. It is posted at most once
    /// until the next POLLEVENTS or SET_NOTIFY_HWND clears HostNotifyPosted.
    /// </summary>
    private const uint WM_LATCH_EVENT = 0x8013;
    private const uint QS_ALLINPUT = 0x04FF;

    /// <summary>
    /// Every object the host can address by id: objects made by CREATE and CREATE_HOSTED, and every
    /// COM object that EncodeResult registers from a return value, ByRef argument or event
    /// argument. nextObjId only grows, so an id is never reused.
    /// </summary>
    private static readonly Dictionary<int, object> Objects = new Dictionary<int, object>();
    /// <summary>
    /// Window handle handed to the host for an id, kept in step with HostedForms. RELEASE disposes
    /// the form when there is one and destroys the handle directly only when no form is recorded.
    /// </summary>
    private static readonly Dictionary<int, IntPtr> HostedHwnds = new Dictionary<int, IntPtr>();
    private static readonly Dictionary<int, Form> HostedForms = new Dictionary<int, Form>();
    /// <summary>
    /// The target string (ProgID, CLSID or 'dll!ProgID') an id was created from. HOST_EMBED uses it
    /// to find the CLSID when it has to rebuild the object inside an AxHost.
    /// </summary>
    private static readonly Dictionary<int, string> ObjectTargets = new Dictionary<int, string>();
    /// <summary>
    /// The last state bytes given by CREATE_HOSTED or LOADSTATE. HOST_EMBED restores them into a
    /// recreated control.
    /// </summary>
    private static readonly Dictionary<int, byte[]> ObjectStates = new Dictionary<int, byte[]>();
    /// <summary>
    /// Ids whose hosted form must be refreshed. Mutating INVOKE calls, LOADSTATE and CREATE_HOSTED
    /// add to it, and FlushDirtyVisuals empties it from the idle loop or FLUSH_UI.
    /// </summary>
    private static readonly HashSet<int> DirtyHostedOids = new HashSet<int>();

    /// <summary>
    /// Hosts the ActiveX control whose CLSID string it is given. OcxInstance is the control's
    /// instance once the handle exists, or null when the control could not be created.
    /// </summary>
    private class DynAxHost : AxHost
    {
        public DynAxHost(string clsid) : base(clsid)
        {
        }

        public object OcxInstance
        {
            get { return GetOcx(); }
        }
    }

    /// <summary>
    /// Cache for PREVIEW: one form, AxHost and instance reused across requests while the target
    /// stays the same. s_pvStateSig tells whether the state file must be loaded again.
    /// s_pvBaseBagNoPic is that state without picture entries, reloaded before each preview so the
    /// previous request's property edits are undone.
    /// </summary>
    private static Form s_pvForm = null;
    private static DynAxHost s_pvAx = null;
    private static object s_pvObj = null;
    private static string s_pvTarget = "";
    private static string s_pvStateSig = "";
    private static DictPropBag s_pvBaseBagNoPic = null;

    private static bool ConvertToBoolSafe(object v)
    {
        if (v == null || v == DBNull.Value) return false;
        if (v is bool) return (bool)v;
        if (v is string)
        {
            string s = ((string)v).Trim();
            if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || s == "1" || s == "-1") return true;
            if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase) || s == "0" || s.Length == 0) return false;
            double dTmp;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out dTmp)) return dTmp != 0;
        }
        try { return Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0; }
        catch { return false; }
    }

    /// <summary>
    /// Writes a value back through a VT_BYREF VARIANT that an event handler received, so the event
    /// source sees the host's change. The value is converted with the invariant culture to the type
    /// the variant names, and null becomes zero for numbers. Types not listed are left unchanged,
    /// and a conversion overflow throws to the caller.
    /// </summary>
    private static void WriteBackByRefVariant(IntPtr pVar, object newVal)
    {
        if (pVar == IntPtr.Zero) return;
        // The VARTYPE is the first 16 bits. Bit 0x4000 marks a by-reference variant, and only
        // those can be written back.
        ushort vt = (ushort)System.Runtime.InteropServices.Marshal.ReadInt16(pVar, 0);
        if ((vt & 0x4000) == 0) return;
        // In the 32-bit VARIANT layout, the data pointer follows the type and three reserved words
        // at offset 8.
        IntPtr pData = System.Runtime.InteropServices.Marshal.ReadIntPtr(pVar, 8);
        if (pData == IntPtr.Zero) return;

        // Masking with 0x0FFF drops the BYREF flag and any array bits. For example, 0x400B becomes
        // 11 (VT_BOOL).
        int baseVt = vt & 0x0FFF;
        switch (baseVt)
        {
            case 11: // VT_BOOL
                // VARIANT_BOOL stores -1 for true and 0 for false.
                System.Runtime.InteropServices.Marshal.WriteInt16(pData, (short)(ConvertToBoolSafe(newVal) ? -1 : 0));
                break;
            case 2: // VT_I2
                System.Runtime.InteropServices.Marshal.WriteInt16(pData, Convert.ToInt16(newVal ?? 0, CultureInfo.InvariantCulture));
                break;
            case 18: // VT_UI2
                // Unsigned values are range-checked as unsigned, then stored with the same bits.
                // For example, 65535 is written as the short -1.
                System.Runtime.InteropServices.Marshal.WriteInt16(pData, unchecked((short)Convert.ToUInt16(newVal ?? 0, CultureInfo.InvariantCulture)));
                break;
            case 3: // VT_I4
            case 10: // VT_ERROR
            case 22: // VT_INT
                System.Runtime.InteropServices.Marshal.WriteInt32(pData, Convert.ToInt32(newVal ?? 0, CultureInfo.InvariantCulture));
                break;
            case 19: // VT_UI4
            case 23: // VT_UINT
                System.Runtime.InteropServices.Marshal.WriteInt32(pData, unchecked((int)Convert.ToUInt32(newVal ?? 0, CultureInfo.InvariantCulture)));
                break;
            case 20: // VT_I8
                System.Runtime.InteropServices.Marshal.WriteInt64(pData, Convert.ToInt64(newVal ?? 0L, CultureInfo.InvariantCulture));
                break;
            case 21: // VT_UI8
                System.Runtime.InteropServices.Marshal.WriteInt64(pData, unchecked((long)Convert.ToUInt64(newVal ?? 0UL, CultureInfo.InvariantCulture)));
                break;
            case 17: // VT_UI1
                System.Runtime.InteropServices.Marshal.WriteByte(pData, Convert.ToByte(newVal ?? 0, CultureInfo.InvariantCulture));
                break;
            case 16: // VT_I1
                System.Runtime.InteropServices.Marshal.WriteByte(pData, unchecked((byte)Convert.ToSByte(newVal ?? 0, CultureInfo.InvariantCulture)));
                break;
            case 4: // VT_R4
                System.Runtime.InteropServices.Marshal.Copy(new[] { Convert.ToSingle(newVal ?? 0f, CultureInfo.InvariantCulture) }, 0, pData, 1);
                break;
            case 5: // VT_R8
            case 7: // VT_DATE
                System.Runtime.InteropServices.Marshal.Copy(new[] { Convert.ToDouble(newVal ?? 0d, CultureInfo.InvariantCulture) }, 0, pData, 1);
                break;
            case 6: // VT_CY
                // Currency is a 64-bit integer scaled by 10000. For example, 1.23456 becomes
                // 12345.6, which rounds to 12346.
                long cy = (long)Math.Round(Convert.ToDecimal(newVal ?? 0m, CultureInfo.InvariantCulture) * 10000m);
                System.Runtime.InteropServices.Marshal.WriteInt64(pData, cy);
                break;
            case 8: // VT_BSTR
                string s = newVal != null && newVal != DBNull.Value
                    ? Convert.ToString(newVal, CultureInfo.InvariantCulture) ?? ""
                    : "";
                // The slot owns its BSTR, so the old string is freed before the new one is stored.
                // A null or DBNull value writes an empty string.
                IntPtr oldB = System.Runtime.InteropServices.Marshal.ReadIntPtr(pData);
                if (oldB != IntPtr.Zero) OleSysFreeString(oldB);
                System.Runtime.InteropServices.Marshal.WriteIntPtr(pData, OleSysAllocString(s));
                break;
            case 12: // VT_VARIANT
                // VariantClear releases whatever the referenced variant held before
                // GetNativeVariantForObject fills it. A null or DBNull value leaves it cleared as
                // VT_EMPTY.
                OleVariantClear(pData);
                if (newVal != null && newVal != DBNull.Value)
                {
                    System.Runtime.InteropServices.Marshal.GetNativeVariantForObject(newVal, pData);
                }
                break;
        }
    }

    /// <summary>
    /// Ids for objects handed to the host, shared by the creation commands and EncodeResult.
    /// </summary>
    private static int nextObjId = 1;
    /// <summary>
    /// DISPIDs are assigned per member name across all objects, starting at 100. GETID and INVOKE
    /// translate through the two maps below, so one name has one id on every object.
    /// </summary>
    private static int nextDispId = 100;

    /// <summary>
    /// One connection-point subscription. The cookie is needed for Unadvise, and the Sink field
    /// keeps the managed sink reachable while the source holds it.
    /// </summary>
    private class EventSub
    {
        public System.Runtime.InteropServices.ComTypes.IConnectionPoint Cp;
        public int Cookie;
        public ComEventSink Sink;
    }

    private static readonly Dictionary<int, List<EventSub>> EventSubs = new Dictionary<int, List<EventSub>>();
    private static readonly Dictionary<int, string> DispIdToName = new Dictionary<int, string>();
    private static readonly Dictionary<string, int> NameToDispId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lines read from stdin by the reader thread in Main. They are taken only on the main thread,
    /// by the idle loop or by the waits inside ComEventSink.Invoke.
    /// </summary>
    private static readonly ConcurrentQueue<string> IncomingCmds = new ConcurrentQueue<string>();
    /// <summary>
    /// Event lines not answered inline, each 'oid\tname64\t0\targc\targs...'. POLLEVENTS drains
    /// them up to 16 at a time.
    /// </summary>
    private static readonly ConcurrentQueue<string> PendingEvents = new ConcurrentQueue<string>();
    /// <summary>
    /// Ids for inline events, matched against the host's EVENTDONE. Queued events carry 0.
    /// </summary>
    private static int nextEventId = 1;
    /// <summary>
    /// InPollEvents is true only while POLLEVENTS dispatches messages. WaitingPollEvents stays true
    /// until an event has written the POLLEVENTS reply. InInvokeCount counts nested INVOKE calls,
    /// during which events are queued instead of answered inline.
    /// </summary>
    private static bool InPollEvents = false;
    private static bool WaitingPollEvents = false;
    private static int InInvokeCount = 0;
    /// <summary>
    /// Set by the reader thread when stdin ends. Every wait loop checks it and stops.
    /// </summary>
    private static volatile bool StdinClosed = false;
    /// <summary>
    /// Wakes the main thread when a command line arrives. --events replaces it, and RespWakeEvent,
    /// with named events.
    /// </summary>
    private static System.Threading.EventWaitHandle CmdWakeEvent = new System.Threading.AutoResetEvent(false);
    private static System.Threading.EventWaitHandle RespWakeEvent = null;
    /// <summary>
    /// Host window that receives WM_LATCH_EVENT, set by SET_NOTIFY_HWND. Zero means no
    /// notifications are posted.
    /// </summary>
    private static IntPtr NotifyHwnd = IntPtr.Zero;

    /// <summary>Sink de eventos COM: reenvia cada evento al host por stdout.</summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    private class ComEventSink : IDispatchRaw, System.Runtime.InteropServices.ICustomQueryInterface
    {
        private readonly int objId;
        private readonly Guid sourceIid;
        private readonly Dictionary<int, string> dispIdNames;

        public ComEventSink(int oid, Guid iid, Dictionary<int, string> map)
        {
            objId = oid;
            sourceIid = iid;
            dispIdNames = map;
        }

        /// <summary>
        /// Advise queries the sink for the connection point's interface IID. Answering that IID
        /// with the IDispatch implementation lets one sink class serve any event dispinterface.
        /// Other IIDs get the default handling.
        /// </summary>
        public System.Runtime.InteropServices.CustomQueryInterfaceResult GetInterface(ref Guid iid, out IntPtr ppv)
        {
            if (iid == sourceIid)
            {
                ppv = System.Runtime.InteropServices.Marshal.GetComInterfaceForObject(this, typeof(IDispatchRaw));
                return System.Runtime.InteropServices.CustomQueryInterfaceResult.Handled;
            }
            ppv = IntPtr.Zero;
            return System.Runtime.InteropServices.CustomQueryInterfaceResult.NotHandled;
        }

        /// <summary>
        /// No type information is offered. Event delivery only needs Invoke.
        /// </summary>
        public int GetTypeInfoCount(out uint pctinfo)
        {
            pctinfo = 0;
            return 0;
        }

        public int GetTypeInfo(uint iTInfo, uint lcid, out IntPtr ppTInfo)
        {
            ppTInfo = IntPtr.Zero;
            return unchecked((int)0x80004001);
        }

        public int GetIDsOfNames(ref Guid riid, string[] rgszNames, uint cNames, uint lcid, int[] rgDispId)
        {
            return unchecked((int)0x80004001);
        }

        /// <summary>
        /// Called by the event source for each event. The line is
        /// 'oid\tname64\teventId\targc\targs', with the name from the type library map or
        /// 'Event_&lt;dispid&gt;'. During POLLEVENTS's pump outside any INVOKE, the event is
        /// answered inline, and this call blocks while serving commands until the host's EVENTDONE
        /// returns ByRef values. Otherwise the line is queued with id 0 and the host is notified.
        /// Always returns 0.
        /// </summary>
        public int Invoke(int dispIdMember, ref Guid riid, uint lcid, ushort wFlags,
            ref System.Runtime.InteropServices.ComTypes.DISPPARAMS pDispParams,
            IntPtr pVarResult, IntPtr pExcepInfo, IntPtr puArgErr)
        {
            string evName;
            if (!dispIdNames.TryGetValue(dispIdMember, out evName))
                evName = "Event_" + dispIdMember.ToString(CultureInfo.InvariantCulture);

            int nArgs = pDispParams.cArgs;
            // Example: an event raised by a message that POLLEVENTS dispatched gets the next id,
            // say 7. An event raised inside an INVOKE call (InInvokeCount 1) gets 0 and is queued.
            bool answerInline = InPollEvents && InInvokeCount == 0;
            int eventId = answerInline ? nextEventId++ : 0;
            string line = objId.ToString(CultureInfo.InvariantCulture)
                          + "\t" + ToB64(evName)
                          + "\t" + eventId.ToString(CultureInfo.InvariantCulture)
                          + "\t" + nArgs.ToString(CultureInfo.InvariantCulture);

            if (nArgs > 0 && pDispParams.rgvarg != IntPtr.Zero)
            {
                // Cada VARIANT ocupa 16 bytes; rgvarg viene en orden inverso.
                int variantStride = 16;
                // The host sees arguments in declared order. With 3 arguments, argument 0 is read
                // from offset 32, argument 1 from 16 and argument 2 from 0. A variant that cannot
                // be converted is sent as N:.
                for (int i = 0; i < nArgs; i++)
                {
                    IntPtr ptr = IntPtr.Add(pDispParams.rgvarg, (nArgs - 1 - i) * variantStride);
                    object pVar = null;
                    try { pVar = System.Runtime.InteropServices.Marshal.GetObjectForNativeVariant(ptr); }
                    catch { }
                    line += "\t" + EncodeResult(pVar);
                }
            }

            if (answerInline)
            {
                // This is the first inline event of the poll, so its line becomes the POLLEVENTS
                // reply itself, 'OK\t1\t<line in Base64>'. Clearing the flag stops POLLEVENTS from
                // pumping further and from writing its own reply.
                if (WaitingPollEvents)
                {
                    WaitingPollEvents = false;
                    Console.WriteLine("OK\t1\t" + ToB64(line));
                    FlushReply();
                }
                else
                {
                    // An earlier event already used the POLLEVENTS reply. The host is notified,
                    // and commands are served here until the next POLLEVENTS, whose reply carries
                    // this event. If stdin closes or QUIT arrives, the event returns without an
                    // answer.
                    bool gotPoll = false;
                    HostNotifyPosted = false;
                    NotifyHostEventReady();
                    while (!StdinClosed)
                    {
                        string hc;
                        if (!IncomingCmds.TryDequeue(out hc))
                        {
                            // While waiting, only sent messages and up to 16 paints are
                            // dispatched, and other posted messages stay queued. The 2 ms wait
                            // ends early when a command arrives.
                            PumpPaintAndSentMessagesOnly();
                            CmdWakeEvent.WaitOne(2);
                            continue;
                        }
                        if (hc == "POLLEVENTS")
                        {
                            HostNotifyPosted = false;
                            Console.WriteLine("OK\t1\t" + ToB64(line));
                            FlushReply();
                            gotPoll = true;
                            break;
                        }
                        if (!HandleCommand(hc))
                            return 0;
                    }
                    if (!gotPoll)
                        return 0;
                }

                // Waits for 'EVENTDONE\t<id>' or 'EVENTDONE\t<id>\t<n>\t<tok>...', and other ids
                // do not match. A POLLEVENTS meanwhile gets 'OK\t0'. Other commands run nested
                // through HandleCommand, so the host can call into objects before finishing the
                // event.
                string donePrefix = "EVENTDONE\t" + eventId.ToString(CultureInfo.InvariantCulture);
                while (!StdinClosed)
                {
                    string ec;
                    if (!IncomingCmds.TryDequeue(out ec))
                    {
                        PumpPaintAndSentMessagesOnly();
                        CmdWakeEvent.WaitOne(2);
                        continue;
                    }
                    if (ec == donePrefix || ec.StartsWith(donePrefix + "\t", StringComparison.Ordinal))
                    {
                        // Tokens use the DecodeArg format in declared order, and at most min(argc,
                        // n) are written. An empty token or '-' leaves that argument alone.
                        // Example: for a 2-argument event, 'EVENTDONE\t7\t2\t-\tB:1' skips
                        // argument 0 and sets argument 1 (offset 0) to true if it is a ByRef
                        // VT_BOOL.
                        if (nArgs > 0 && pDispParams.rgvarg != IntPtr.Zero && ec.Length > donePrefix.Length + 1)
                        {
                            string rest = ec.Substring(donePrefix.Length + 1);
                            string[] parts = rest.Split('\t');
                            int okN = 0;
                            if (parts.Length >= 1) int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out okN);
                            int okCount = Math.Min(nArgs, okN);
                            int variantStride = 16;
                            for (int i = 0; i < okCount && 1 + i < parts.Length; i++)
                            {
                                string tok = parts[1 + i];
                                if (string.IsNullOrEmpty(tok) || tok == "-")
                                    continue;
                                object newVal = DecodeArg(tok);
                                IntPtr ptr = IntPtr.Add(pDispParams.rgvarg, (nArgs - 1 - i) * variantStride);
                                try { WriteBackByRefVariant(ptr, newVal); }
                                catch { }
                            }
                        }
                        // The EVENTDONE gets 'OK' before the sink returns control to the event
                        // source.
                        Console.WriteLine("OK");
                        FlushReply();
                        break;
                    }
                    if (ec == "POLLEVENTS")
                    {
                        HostNotifyPosted = false;
                        Console.WriteLine("OK\t0");
                        FlushReply();
                        continue;
                    }
                    // HandleCommand returns false only for QUIT, which ends this wait.
                    if (!HandleCommand(ec))
                        break;
                }
            }
            else
            {
                // Queued lines carry event id 0, so their ByRef arguments are never written back.
                PendingEvents.Enqueue(line);
                NotifyHostEventReady();
            }
            return 0;
        }
    }

    /// <summary>
    /// Null and empty text both encode as an empty field, and FromB64 turns an empty field into "",
    /// so the host cannot tell them apart.
    /// </summary>
    private static string ToB64(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    }

    /// <summary>
    /// Invalid Base64 throws FormatException to the caller.
    /// </summary>
    private static string FromB64(string b64)
    {
        if (string.IsNullOrEmpty(b64)) return "";
        return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
    }

    /// <summary>
    /// A new name takes the next id. Entries are never removed, so a name keeps its id for the life
    /// of the process.
    /// </summary>
    private static int GetOrCreateDispId(string name)
    {
        int id;
        if (!NameToDispId.TryGetValue(name, out id))
        {
            id = nextDispId++;
            NameToDispId[name] = id;
            DispIdToName[id] = name;
        }
        return id;
    }

    private static object DecodeArg(string token)
    {
        if (string.IsNullOrEmpty(token) || token == "N:")
            return null;
        int colon = token.IndexOf(':');
        if (colon < 0) return null;
        char t = token[0];
        string raw = token.Substring(colon + 1);
        switch (t)
        {
            case 'S': return FromB64(raw);
            case 'B': return raw == "1";
            case 'I':
            {
                long l = long.Parse(raw, CultureInfo.InvariantCulture);
                return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
            }
            case 'D':
                return double.Parse(raw, CultureInfo.InvariantCulture);
            case 'Y':
                if (string.IsNullOrEmpty(raw))
                    return new byte[0];
                return Convert.FromBase64String(raw);
            case 'O':
            {
                int oid = int.Parse(raw, CultureInfo.InvariantCulture);
                object o;
                return Objects.TryGetValue(oid, out o) ? o : null;
            }
            default: return null;
        }
    }

    /// <summary>
    /// Inverse of DecodeArg. Integers up to 64 bits (except ulong) go out as I:, float, double and
    /// decimal as a round-trip D: double, text as S: and byte arrays as Y:. A COM object is stored
    /// under a fresh id and sent as 'O:&lt;id&gt;', so returning the same object twice gives two
    /// ids. Anything else, such as ulong or char, is sent as its ToString text.
    /// </summary>
    private static string EncodeResult(object res)
    {
        if (res == null || res == DBNull.Value) return "N:";
        if (res is bool) return (bool)res ? "B:1" : "B:0";
        if (res is sbyte || res is byte || res is short || res is ushort || res is int || res is uint || res is long)
            return "I:" + Convert.ToInt64(res, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        if (res is float || res is double || res is decimal)
            return "D:" + Convert.ToDouble(res, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
        if (res is string) return "S:" + ToB64((string)res);
        if (res is byte[])
            return "Y:" + Convert.ToBase64String((byte[])res);
        if (System.Runtime.InteropServices.Marshal.IsComObject(res))
        {
            int oid = nextObjId++;
            Objects[oid] = res;
            return "O:" + oid.ToString(CultureInfo.InvariantCulture);
        }
        return "S:" + ToB64(res.ToString());
    }

    /// <summary>
    /// True only for an existing file with the DOS 'MZ' signature, a PE header at the offset stored
    /// at 0x3C, and machine type 0x14c (x86). Unreadable or truncated files give false. The
    /// registry search and CREATE_HOSTED accept only paths that pass it.
    /// </summary>
    private static bool IsPe32Bit(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return false;
        try
        {
            using (FileStream fs = File.OpenRead(path))
            using (BinaryReader br = new BinaryReader(fs))
            {
                if (fs.Length < 64) return false;
                if (br.ReadByte() != 0x4D || br.ReadByte() != 0x5A) return false;
                fs.Seek(0x3C, SeekOrigin.Begin);
                int e_lfanew = br.ReadInt32();
                // e_lfanew must lie past the 64-byte DOS header and leave room for the 4-byte
                // signature and the 2-byte machine field.
                if (e_lfanew < 64 || (long)e_lfanew + 6 > fs.Length) return false;
                fs.Seek(e_lfanew, SeekOrigin.Begin);
                if (br.ReadUInt32() != 0x00004550) return false;
                ushort machine = br.ReadUInt16();
                return machine == 0x14c;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Looks for a 32-bit in-process server DLL for a target and returns the first path IsPe32Bit
    /// accepts, or null. It tries the path before '!' first. Then it tries InprocServer32 of the
    /// CLSID (for targets starting with '{'), or of the ProgID and the CLSIDs found under it, each
    /// in HKCU and then HKCR. Last it tries the CLSID from Type.GetTypeFromProgID, in HKCU only.
    /// Registry errors are skipped.
    /// </summary>
    private static string TryFindLatchDllFromRegistry(string target)
    {
        if (string.IsNullOrEmpty(target))
            return null;

        int bang = target.IndexOf('!');
        if (bang > 0)
        {
            string explicitPath = target.Substring(0, bang).Trim();
            try { explicitPath = Path.GetFullPath(explicitPath); } catch { }
            if (IsPe32Bit(explicitPath))
                return explicitPath;
        }

        List<string> inprocPaths = new List<string>();
        // Example: 'My.Control' adds 'Software\Classes\My.Control\InprocServer32', and, when its
        // CLSID subkey holds '{X}', 'Software\Classes\CLSID\{X}\InprocServer32'. Each is then
        // looked up in HKCU and again in HKCR.
        if (target.Length > 0 && target[0] == '{')
        {
            inprocPaths.Add("Software\\Classes\\CLSID\\" + target + "\\InprocServer32");
        }
        else
        {
            inprocPaths.Add("Software\\Classes\\" + target + "\\InprocServer32");
            try
            {
                using (RegistryKey progidKey = Registry.CurrentUser.OpenSubKey("Software\\Classes\\" + target + "\\CLSID"))
                {
                    string clsidStr = progidKey != null ? progidKey.GetValue(null) as string : null;
                    if (!string.IsNullOrEmpty(clsidStr))
                        inprocPaths.Add("Software\\Classes\\CLSID\\" + clsidStr + "\\InprocServer32");
                }
            }
            catch { }
            try
            {
                using (RegistryKey progidHklm = Registry.ClassesRoot.OpenSubKey(target + "\\CLSID"))
                {
                    string clsidStr = progidHklm != null ? progidHklm.GetValue(null) as string : null;
                    if (!string.IsNullOrEmpty(clsidStr))
                        inprocPaths.Add("Software\\Classes\\CLSID\\" + clsidStr + "\\InprocServer32");
                }
            }
            catch { }
        }

        foreach (var inprocPath in inprocPaths)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(inprocPath))
                {
                    string path = key != null ? key.GetValue(null) as string : null;
                    if (IsPe32Bit(path)) return path;
                }
            }
            catch { }
            // HKCR (ClassesRoot) mezcla HKLM+HKCU.
            string classesPath = inprocPath.StartsWith("Software\\Classes\\", StringComparison.OrdinalIgnoreCase)
                ? inprocPath.Substring("Software\\Classes\\".Length)
                : inprocPath;
            try
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(classesPath))
                {
                    string path = key != null ? key.GetValue(null) as string : null;
                    if (IsPe32Bit(path)) return path;
                }
            }
            catch { }
        }

        try
        {
            Type progidType = Type.GetTypeFromProgID(target, false);
            if (progidType != null)
            {
                // Guid.ToString gives no braces, so they are added, and the GUID is upper-cased.
                string classesPath = "Software\\Classes\\CLSID\\{" + progidType.GUID.ToString().ToUpperInvariant() + "}\\InprocServer32";
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(classesPath))
                {
                    string path = key != null ? key.GetValue(null) as string : null;
                    if (IsPe32Bit(path)) return path;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Loads a Latch DLL and asks its LatchCreateComInstance export for an object, returned as a
    /// raw IUnknown pointer. On success the caller owns that pointer and the module handle besides
    /// the runtime wrapper. With createWindow, and only if LatchCreateControlWindow is exported, it
    /// also builds an off-screen borderless form, and the DLL creates the control window there at
    /// w×h. On failure it returns false with all outputs empty.
    /// </summary>
    private static bool TryCreateLatchComObject(string dllPath, string target, bool createWindow,
        int w, int h, out Form hostForm, out object outObj, out IntPtr outRawPtr, out IntPtr outMod)
    {
        hostForm = null;
        outObj = null;
        outRawPtr = IntPtr.Zero;
        outMod = IntPtr.Zero;
        IntPtr hMod = LoadLibraryExW(dllPath, IntPtr.Zero, 0x00000008);
        if (hMod == IntPtr.Zero)
            return false;
        // A library without the export, or whose export gives no object, is freed again.
        IntPtr pInst = GetProcAddress(hMod, "LatchCreateComInstance");
        if (pInst == IntPtr.Zero)
        {
            FreeLibrary(hMod);
            return false;
        }
        // The export takes the ProgID as an ANSI string, and a null target is passed as "".
        var inst = (LatchCreateComInstanceDelegate)Marshal.GetDelegateForFunctionPointer(pInst, typeof(LatchCreateComInstanceDelegate));
        IntPtr p = inst(target ?? "");
        if (p == IntPtr.Zero)
        {
            FreeLibrary(hMod);
            return false;
        }
        outObj = Marshal.GetObjectForIUnknown(p);
        outRawPtr = p;
        outMod = hMod;
        if (createWindow)
        {
            IntPtr pWin = GetProcAddress(hMod, "LatchCreateControlWindow");
            if (pWin != IntPtr.Zero)
            {
                Form f = new Form();
                f.FormBorderStyle = FormBorderStyle.None;
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-32000, -32000);
                f.BackColor = Color.FromArgb(212, 208, 200);
                f.ClientSize = new Size(w, h);
                f.CreateControl();
                var win = (LatchCreateControlWindowDelegate)Marshal.GetDelegateForFunctionPointer(pWin, typeof(LatchCreateControlWindowDelegate));
                // The DLL creates the control window as a child of the form at 0,0. Keeping its
                // handle lets Resize stretch it over the client area, at least 1×1.
                IntPtr hUc = win(p, f.Handle, 0, 0, w, h);
                if (hUc != IntPtr.Zero)
                {
                    f.Resize += delegate (object s, EventArgs re)
                    {
                        MoveWindow(hUc, 0, 0, Math.Max(1, f.ClientSize.Width), Math.Max(1, f.ClientSize.Height), true);
                    };
                }
                // DoEvents processes the messages the new window produced. The form is returned
                // even when no control window was made.
                Application.DoEvents();
                hostForm = f;
            }
        }
        return outObj != null;
    }

    /// <summary>
    /// Starts a background thread that looks every 40 ms, up to 40 times (about 1.6 s), for the
    /// first visible '#32770' class window of this process. It runs beside the modal
    /// OleCreatePropertyFrame call, which blocks the main thread. It centers the window found on
    /// the primary screen and raises it by making it topmost, setting it foreground and removing
    /// topmost again. Example: a 400×300 window on a 1920×1080 screen moves to 760,390.
    /// </summary>
    private static void StartDialogForegroundWatcher()
    {
        uint myPid = GetCurrentProcessId();
        Thread th = new Thread(delegate ()
        {
            IntPtr topmost = new IntPtr(-1);
            IntPtr notopmost = new IntPtr(-2);
            for (int attempt = 0; attempt < 40; attempt++)
            {
                Thread.Sleep(40);
                IntPtr found = IntPtr.Zero;
                EnumWindows(delegate (IntPtr hw, IntPtr lp)
                {
                    uint pid;
                    GetWindowThreadProcessId(hw, out pid);
                    if (pid != myPid || !IsWindowVisible(hw))
                        return true;
                    StringBuilder cn = new StringBuilder(64);
                    GetClassNameA(hw, cn, 64);
                    if (cn.ToString() != "#32770")
                        return true;
                    found = hw;
                    return false;
                }, IntPtr.Zero);
                if (found == IntPtr.Zero)
                    continue;
                RECT r;
                GetWindowRect(found, out r);
                int dw = r.right - r.left;
                int dh = r.bottom - r.top;
                int sw = GetSystemMetrics(0), sh = GetSystemMetrics(1);
                // Math.Max keeps a window larger than the screen at the top-left edge instead of a
                // negative position.
                int px = Math.Max(0, (sw - dw) / 2);
                int py = Math.Max(0, (sh - dh) / 2);
                SetWindowPos(found, topmost, px, py, 0, 0, SWP_NOSIZE | SWP_SHOWWINDOW);
                SetForegroundWindow(found);
                SetWindowPos(found, notopmost, px, py, 0, 0, SWP_NOSIZE | SWP_SHOWWINDOW);
                break;
            }
        });
        th.IsBackground = true;
        th.Start();
    }

    /// <summary>
    /// Matches the Win32 MSG layout used by PeekMessage, with the POINT split into two ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int pt_x;
        public int pt_y;
    }

    /// <summary>
    /// Signature shared by DllRegisterServer and DllUnregisterServer: no arguments and an HRESULT
    /// result.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DllRegServerDelegate();

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int left; public int top; public int right; public int bottom; }

    /// <summary>
    /// The 40-byte header CreateDIBSection reads. A positive biHeight makes the DIB bottom-up,
    /// which is the row order a BMP file stores.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// bmiColors leaves room for one colour entry, which a 24-bit DIB does not use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
        public uint bmiColors;
    }

    /// <summary>
    /// Cdecl exports of a Latch DLL. They create an object from an ANSI ProgID, create a control
    /// window for an object, and return type library JSON as UTF-8. The last one registers an event
    /// callback that receives a context pointer, a UTF-8 event name and the tagged argument array
    /// that NativeOcxCallback reads.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr LatchCreateComInstanceDelegate([MarshalAs(UnmanagedType.LPStr)] string progId);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr LatchCreateControlWindowDelegate(IntPtr pDisp, IntPtr hParent, int left, int top, int width, int height);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr LatchGetTypeLibJsonDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void LatchOcxEventCallbackDelegate(IntPtr ctx, IntPtr eventNamePtr, int argc, IntPtr argvPtr);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void LatchSetControlEventCallbackDelegate(IntPtr pDisp, LatchOcxEventCallbackDelegate cb, IntPtr ctx);

    /// <summary>
    /// Callback delegates handed to native code stay here for the life of the process, because the
    /// garbage collector does not track the function pointer the DLL keeps.
    /// </summary>
    private static readonly List<Delegate> PinnedNativeDelegates = new List<Delegate>();
    /// <summary>
    /// Raw IUnknown pointer and module handle per id for objects made by a Latch DLL. ADVISE and
    /// HOST_EMBED call the DLL's exports through them, and RELEASE releases the pointer.
    /// </summary>
    private static readonly Dictionary<int, IntPtr> NativeLatchDispatchPtrs = new Dictionary<int, IntPtr>();
    private static readonly Dictionary<int, IntPtr> NativeLatchModules = new Dictionary<int, IntPtr>();
    /// <summary>
    /// Set once WM_LATCH_EVENT is posted and cleared by POLLEVENTS and SET_NOTIFY_HWND, so the host
    /// gets at most one notification per poll. While it is set, the idle loop waits only on the
    /// command event.
    /// </summary>
    private static volatile bool HostNotifyPosted = false;
    private static bool s_trimmedStartupWs = false;

    /// <summary>
    /// Reads a NUL-terminated UTF-8 string from native memory. A null pointer or an empty string
    /// gives "".
    /// </summary>
    private static string PtrToUtf8(IntPtr p)
    {
        if (p == IntPtr.Zero) return "";
        int len = 0;
        while (Marshal.ReadByte(p, len) != 0) len++;
        if (len == 0) return "";
        byte[] b = new byte[len];
        Marshal.Copy(p, b, 0, len);
        return Encoding.UTF8.GetString(b);
    }

    /// <summary>
    /// Asks Windows once, after the first batch of commands, to trim this process's working set.
    /// Passing -1 for both sizes requests the trim.
    /// </summary>
    private static void TrimStartupWorkingSetOnce()
    {
        if (s_trimmedStartupWs)
            return;
        s_trimmedStartupWs = true;
        try
        {
            using (Process current = Process.GetCurrentProcess())
            {
                SetProcessWorkingSetSize(current.Handle, new IntPtr(-1), new IntPtr(-1));
            }
        }
        catch { }
    }

    /// <summary>
    /// Every reply ends with a flush so the host can read it at once. Signalling RespWakeEvent
    /// wakes a host that waits on the named event from --events.
    /// </summary>
    private static void FlushReply()
    {
        Console.Out.Flush();
        if (RespWakeEvent != null)
        {
            try { RespWakeEvent.Set(); } catch { }
        }
    }

    /// <summary>
    /// Posts WM_LATCH_EVENT once until HostNotifyPosted is cleared. A notify window that no longer
    /// exists is forgotten, and nothing is posted until the next SET_NOTIFY_HWND.
    /// </summary>
    private static void NotifyHostEventReady()
    {
        if (NotifyHwnd == IntPtr.Zero || HostNotifyPosted)
            return;
        if (!IsWindow(NotifyHwnd))
        {
            NotifyHwnd = IntPtr.Zero;
            return;
        }
        HostNotifyPosted = true;
        PostMessage(NotifyHwnd, WM_LATCH_EVENT, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Removes and dispatches at most 64 queued messages of any kind, so one call stays short while
    /// commands may be waiting.
    /// </summary>
    private static void PumpWin32Messages()
    {
        MSG msgLoop;
        int pumpN = 0;
        while (pumpN++ < 64 && PeekMessage(out msgLoop, IntPtr.Zero, 0, 0, 1))
        {
            TranslateMessage(ref msgLoop);
            DispatchMessage(ref msgLoop);
        }
    }

    /// <summary>
    /// Used while events are subscribed or an inline event waits. It serves sent messages and up to
    /// 16 paints, and leaves posted input queued for POLLEVENTS to dispatch.
    /// </summary>
    private static void PumpPaintAndSentMessagesOnly()
    {
        MSG msgLoop;
        // Sent-message queue (inter-thread SendMessage hooks used by MSComm and similar OCXs).
        PeekMessage(out msgLoop, IntPtr.Zero, 0, 0, 0);
        // Solo se despachan WM_PAINT; el resto de la cola queda intacto.
        int paintPump = 0;
        while (paintPump++ < 16 && PeekMessage(out msgLoop, IntPtr.Zero, WM_PAINT, WM_PAINT, 1))
            DispatchMessage(ref msgLoop);
    }

    /// <summary>
    /// Builds the DISPID-to-name map for a source interface from type information. The object's
    /// IDispatch type info leads to its containing type library, which is asked for the source IID,
    /// and each function's memid is paired with its first name. Any failure leaves the map empty or
    /// partial, and the sink then uses 'Event_&lt;id&gt;'.
    /// </summary>
    private static Dictionary<int, string> ReadSourceEventMap(object comObj, Guid sourceIid)
    {
        var map = new Dictionary<int, string>();
        try
        {
            IntPtr disp = System.Runtime.InteropServices.Marshal.GetIDispatchForObject(comObj);
            if (disp != IntPtr.Zero)
            {
                try
                {
                    var dispRaw = (IDispatchRaw)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(disp);
                    IntPtr pTypeInfo;
                    if (dispRaw.GetTypeInfo(0, 0, out pTypeInfo) == 0 && pTypeInfo != IntPtr.Zero)
                    {
                        var ti = (System.Runtime.InteropServices.ComTypes.ITypeInfo)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(pTypeInfo);
                        int typeIndex;
                        System.Runtime.InteropServices.ComTypes.ITypeLib tlb;
                        ti.GetContainingTypeLib(out tlb, out typeIndex);
                        if (tlb != null)
                        {
                            System.Runtime.InteropServices.ComTypes.ITypeInfo sourceInfo;
                            tlb.GetTypeInfoOfGuid(ref sourceIid, out sourceInfo);
                            if (sourceInfo != null)
                            {
                                IntPtr pAttr;
                                sourceInfo.GetTypeAttr(out pAttr);
                                var attr = (System.Runtime.InteropServices.ComTypes.TYPEATTR)System.Runtime.InteropServices.Marshal.PtrToStructure(
                                    pAttr, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));
                                for (int i = 0; i < attr.cFuncs; i++)
                                {
                                    IntPtr pFunc;
                                    sourceInfo.GetFuncDesc(i, out pFunc);
                                    var fd = (System.Runtime.InteropServices.ComTypes.FUNCDESC)System.Runtime.InteropServices.Marshal.PtrToStructure(
                                        pFunc, typeof(System.Runtime.InteropServices.ComTypes.FUNCDESC));
                                    string[] names = new string[1];
                                    int cNames;
                                    sourceInfo.GetNames(fd.memid, names, 1, out cNames);
                                    if (cNames > 0 && !string.IsNullOrEmpty(names[0]))
                                        map[fd.memid] = names[0];
                                    // Each FUNCDESC, and the TYPEATTR after the loop, is handed
                                    // back to the type info that owns its memory.
                                    sourceInfo.ReleaseFuncDesc(pFunc);
                                }
                                sourceInfo.ReleaseTypeAttr(pAttr);
                            }
                        }
                        Marshal.Release(pTypeInfo);
                    }
                }
                finally { Marshal.Release(disp); }
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Subscribes a ComEventSink to every connection point the object offers, each sink built for
    /// that point's IID and event names. A failed Advise is skipped. Returns true if the id is
    /// already subscribed or at least one Advise succeeded. Returns false for objects without
    /// IConnectionPointContainer or when every Advise failed.
    /// </summary>
    private static bool AdviseEvents(int oid, object obj)
    {
        if (EventSubs.ContainsKey(oid))
            return true;
        var cpc = obj as System.Runtime.InteropServices.ComTypes.IConnectionPointContainer;
        if (cpc == null)
            return false;
        System.Runtime.InteropServices.ComTypes.IEnumConnectionPoints enumCp;
        cpc.EnumConnectionPoints(out enumCp);
        if (enumCp == null)
            return false;
        var subs = new List<EventSub>();
        var cp = new System.Runtime.InteropServices.ComTypes.IConnectionPoint[1];
        // Next writes the fetched count into this 4-byte buffer.
        IntPtr pFetched = Marshal.AllocCoTaskMem(4);
        try
        {
            while (enumCp.Next(1, cp, pFetched) == 0 && cp[0] != null)
            {
                Guid iid;
                cp[0].GetConnectionInterface(out iid);
                var dispMap = ReadSourceEventMap(obj, iid);
                var sink = new ComEventSink(oid, iid, dispMap);
                int cookie = 0;
                try
                {
                    // pUnkSink must implement the source IID (dispinterface), not IConnectionPoint itself.
                    cp[0].Advise(sink, out cookie);
                    subs.Add(new EventSub { Cp = cp[0], Cookie = cookie, Sink = sink });
                }
                catch { }
                // Clearing the slot makes the loop end when Next returns no further point.
                cp[0] = null;
            }
        }
        finally { Marshal.FreeCoTaskMem(pFetched); }
        if (subs.Count > 0)
        {
            EventSubs[oid] = subs;
            return true;
        }
        return false;
    }

    // Dispara aplicacion de propiedades COM (VSFlex PropertyPages, etc.) en thread STA-32.
    private static int RunPropertyPagesMode(string[] args)
    {
        // Arguments: [1] Base64 CLSID or ProgID, [2] Base64 caption, [3] Base64 'name\tvalue'
        // lines, [4] Base64 newline list of properties to read back, [5] state file path. It
        // writes one line: PROPPAGES_ERR with a Base64 message, PROPPAGES_NONE when there are no
        // pages, or PROPPAGES_OK plus '\tname64=value64' pairs. The state file is rewritten after
        // the frame closes.
        try
        {
            string target = args.Length >= 2 ? FromB64(args[1]) : "";
            string caption = args.Length >= 3 ? Encoding.UTF8.GetString(Convert.FromBase64String(args[2])) : "Paginas de propiedades";
            string kvProps = args.Length >= 4 ? Encoding.UTF8.GetString(Convert.FromBase64String(args[3])) : "";
            string getProps = args.Length >= 5 ? Encoding.UTF8.GetString(Convert.FromBase64String(args[4])) : "";
            string stateFile = args.Length >= 6 ? args[5] : "";

            if (string.IsNullOrEmpty(target))
            {
                Console.WriteLine("PROPPAGES_ERR\t" + ToB64("Objetivo vacio"));
                return 1;
            }

            Guid clsid = Guid.Empty;
            if (!Guid.TryParse(target, out clsid))
            {
                Type pt = Type.GetTypeFromProgID(target, false);
                if (pt != null) clsid = pt.GUID;
            }
            if (clsid == Guid.Empty)
            {
                Console.WriteLine("PROPPAGES_ERR\t" + ToB64("No se encontro clase COM 32-bit: " + target));
                return 1;
            }

            // The control is first created inside an AxHost on an off-screen form, which sites it
            // as a control. If that throws or gives no instance, a plain COM instance is created
            // from the CLSID.
            Form formHolder = null;
            object comObj = null;
            try
            {
                formHolder = new Form();
                formHolder.FormBorderStyle = FormBorderStyle.None;
                formHolder.ShowInTaskbar = false;
                formHolder.StartPosition = FormStartPosition.Manual;
                formHolder.Location = new Point(-32000, -32000);
                formHolder.Size = new Size(200, 150);
                DynAxHost host = new DynAxHost(clsid.ToString());
                host.BeginInit();
                host.Dock = DockStyle.Fill;
                formHolder.Controls.Add(host);
                host.EndInit();
                formHolder.CreateControl();
                host.CreateControl();
                comObj = host.OcxInstance;
            }
            catch
            {
                if (formHolder != null)
                {
                    try { formHolder.Dispose(); } catch { }
                    formHolder = null;
                }
            }

            if (comObj == null)
            {
                Type tCom = Type.GetTypeFromCLSID(clsid, false);
                if (tCom != null)
                    comObj = Activator.CreateInstance(tCom);
            }
            if (comObj == null)
            {
                Console.WriteLine("PROPPAGES_ERR\t" + ToB64("No se pudo crear instancia COM 32-bit"));
                return 1;
            }

            Type comType = comObj.GetType();
            // State is loaded before the key-value edits, so the edits win, and both happen before
            // the frame opens, so the pages show them.
            LoadPersistState(comObj, stateFile);
            ApplyKvProperties(comObj, comType, kvProps);

            ISpecifyPropertyPages specPages = comObj as ISpecifyPropertyPages;
            if (specPages == null)
            {
                try { if (Marshal.IsComObject(comObj)) Marshal.ReleaseComObject(comObj); } catch { }
                Console.WriteLine("PROPPAGES_NONE");
                return 0;
            }

            CAUUID cau;
            // GetPages returns a CoTaskMem array of page CLSIDs, which this method frees on every
            // path.
            int hrPages = specPages.GetPages(out cau);
            // A failure HRESULT, zero pages or a null array all count as no pages, and any array
            // returned is still freed.
            if (hrPages != 0 || cau.cElems == 0 || cau.pElems == IntPtr.Zero)
            {
                if (cau.pElems != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(cau.pElems);
                try { if (Marshal.IsComObject(comObj)) Marshal.ReleaseComObject(comObj); } catch { }
                Console.WriteLine("PROPPAGES_NONE");
                return 0;
            }

            try
            {
                StartDialogForegroundWatcher();
                // Modal call that returns when the frame is closed. The owner is null, and the
                // watcher started above brings the dialog forward.
                OleCreatePropertyFrame(IntPtr.Zero, 0, 0, caption, 1,
                    new object[] { comObj }, cau.cElems, cau.pElems, 0, 0, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeCoTaskMem(cau.pElems);
            }

            SavePersistState(comObj, stateFile);

            StringBuilder res = new StringBuilder();
            res.Append("PROPPAGES_OK");
            if (!string.IsNullOrEmpty(getProps))
            {
                // Each requested property is read by name, case-insensitively. Null values, COM or
                // remoting objects and failing reads are left out of the reply.
                string[] props = getProps.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string p in props)
                {
                    try
                    {
                        object val = comType.InvokeMember(
                            p,
                            BindingFlags.IgnoreCase | BindingFlags.GetProperty,
                            null,
                            comObj,
                            null);
                        if (val != null && !(val is MarshalByRefObject) && !Marshal.IsComObject(val))
                        {
                            string strVal = Convert.ToString(val, CultureInfo.InvariantCulture) ?? "";
                            res.Append('\t').Append(ToB64(p)).Append('=').Append(ToB64(strVal));
                        }
                    }
                    catch { }
                }
            }

            Console.WriteLine(res.ToString());
            Console.Out.Flush();
            // Environment.Exit ends the process right after the flushed reply.
            Environment.Exit(0);
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("PROPPAGES_ERR\t" + ToB64(ex.Message));
            Console.Out.Flush();
            return 1;
        }
    }

    /// <summary>
    /// Counted array of GUIDs filled by GetPages. The caller owns pElems and frees it with
    /// CoTaskMemFree.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CAUUID
    {
        public uint cElems;
        public IntPtr pElems;
    }

    [ComImport, Guid("B196B28B-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpecifyPropertyPages
    {
        [PreserveSig]
        int GetPages(out CAUUID pPages);
    }

    /// <summary>
    /// IDispatch declared with raw HRESULT returns. ComEventSink implements it, and
    /// ReadSourceEventMap calls GetTypeInfo through it.
    /// </summary>
    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDispatchRaw
    {
        [PreserveSig]
        int GetTypeInfoCount(out uint pctinfo);

        [PreserveSig]
        int GetTypeInfo(uint iTInfo, uint lcid, out IntPtr ppTInfo);

        [PreserveSig]
        int GetIDsOfNames(ref Guid riid,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] rgszNames,
            uint cNames, uint lcid, [Out, MarshalAs(UnmanagedType.LPArray)] int[] rgDispId);

        [PreserveSig]
        int Invoke(int dispIdMember, ref Guid riid, uint lcid, ushort wFlags,
            ref System.Runtime.InteropServices.ComTypes.DISPPARAMS pDispParams,
            IntPtr pVarResult, IntPtr pExcepInfo, IntPtr puArgErr);
    }

    /// <summary>
    /// Property-bag persistence, the first choice when saving or loading state in the LBPB format.
    /// </summary>
    [ComImport, Guid("37D84F60-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistPropertyBag
    {
        [PreserveSig]
        int GetClassID(out Guid pClassID);

        [PreserveSig]
        int InitNew();

        [PreserveSig]
        int Load(IPropertyBag pPropBag, IntPtr pErrorLog);

        [PreserveSig]
        int Save(IPropertyBag pPropBag, [MarshalAs(UnmanagedType.Bool)] bool fClearDirty,
            [MarshalAs(UnmanagedType.Bool)] bool fSaveAllProperties);
    }

    /// <summary>
    /// Stream persistence, used when there is no property-bag path or it yields nothing. HOST_EMBED
    /// also reads a CLSID through GetClassID.
    /// </summary>
    [ComImport, Guid("7FD52380-4E07-101B-AE2D-08002B2EC713"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistStreamInit
    {
        [PreserveSig]
        int GetClassID(out Guid pClassID);

        [PreserveSig]
        int IsDirty();

        [PreserveSig]
        int Load(System.Runtime.InteropServices.ComTypes.IStream pStm);

        [PreserveSig]
        int Save(System.Runtime.InteropServices.ComTypes.IStream pStm, [MarshalAs(UnmanagedType.Bool)] bool fClearDirty);

        [PreserveSig]
        int GetSizeMax(out long pcbSize);

        [PreserveSig]
        int InitNew();
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, out object pVar, IntPtr pErrorLog);

        [PreserveSig]
        int Write([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [In] ref object pVar);
    }

    /// <summary>Modo vista previa: crea el control, aplica estado y propiedades y guarda su imagen en un BMP.</summary>
    private static int RunDesignPreviewMode(string[] args)
    {
        // Arguments: [1] Base64 CLSID or ProgID, [2] width clamped to 32..800 (default 160), [3]
        // height clamped to 32..600 (default 120), [4] BMP path, [5] file of 'name\tvalue' lines,
        // [6] state file. Example: a width of '1000' becomes 800. PREVIEW_OK is printed only when
        // a bitmap was written. Bad arguments return 1, and any other end exits with 0.
        string target;
        int reqW, reqH;
        string outBmp, kvFile, stateFile;
        try
        {
            target = args.Length >= 2 ? FromB64(args[1]) : "";
            reqW = args.Length >= 3 ? Math.Max(32, Math.Min(800, int.Parse(args[2], CultureInfo.InvariantCulture))) : 160;
            reqH = args.Length >= 4 ? Math.Max(32, Math.Min(600, int.Parse(args[3], CultureInfo.InvariantCulture))) : 120;
            outBmp = args.Length >= 5 ? args[4] : "";
            kvFile = args.Length >= 6 ? args[5] : "";
            stateFile = args.Length >= 7 ? args[6] : "";

            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(outBmp))
                return 1;

            Guid clsid = Guid.Empty;
            if (!Guid.TryParse(target, out clsid))
            {
                Type pt = Type.GetTypeFromProgID(target, false);
                if (pt != null) clsid = pt.GUID;
            }
            if (clsid == Guid.Empty)
                return 1;

            Form hostForm = new Form();
            hostForm.FormBorderStyle = FormBorderStyle.None;
            hostForm.ShowInTaskbar = false;
            hostForm.StartPosition = FormStartPosition.Manual;
            // The form sits on-screen at 8,8 rather than off-screen. MakeGhostParkingWindow makes
            // it nearly transparent, click-through and never activated, and the capture below
            // reads it with PrintWindow.
            hostForm.Location = new Point(8, 8);
            hostForm.ClientSize = new Size(reqW, reqH);
            DynAxHost dynHost = new DynAxHost(clsid.ToString());
            dynHost.BeginInit();
            dynHost.Dock = DockStyle.Fill;
            hostForm.Controls.Add(dynHost);
            dynHost.EndInit();
            hostForm.CreateControl();
            dynHost.CreateControl();

            IntPtr hFrm = hostForm.Handle;
            IntPtr hAx = dynHost.Handle;
            MakeGhostParkingWindow(hFrm);
            ShowWindow(hFrm, SW_SHOWNA);
            MakeGhostParkingWindow(hFrm);
            // DoEvents lets the control handle its creation messages before its instance is read.
            Application.DoEvents();

            object obj = dynHost.OcxInstance;
            if (obj != null)
            {
                LoadPersistState(obj, stateFile);
                if (!string.IsNullOrEmpty(kvFile) && File.Exists(kvFile))
                {
                    string kv = File.ReadAllText(kvFile, Encoding.UTF8);
                    ApplyKvProperties(obj, obj.GetType(), kv);
                }
                RefreshControlVisual(obj, 0);
            }

            // UpdateWindow forces pending paints. Then two DoEvents passes around a 50 ms sleep
            // process any repaints that follow.
            UpdateWindow(hFrm);
            if (hAx != IntPtr.Zero)
                UpdateWindow(hAx);
            Application.DoEvents();
            Thread.Sleep(50);
            Application.DoEvents();

            IntPtr hScreenDC = GetDC(IntPtr.Zero);
            IntPtr memDC = CreateCompatibleDC(hScreenDC);
            BITMAPINFO bmi = new BITMAPINFO();
            bmi.bmiHeader.biSize = 40;
            bmi.bmiHeader.biWidth = reqW;
            bmi.bmiHeader.biHeight = reqH;
            bmi.bmiHeader.biPlanes = 1;
            bmi.bmiHeader.biBitCount = 24;
            bmi.bmiHeader.biCompression = 0;
            IntPtr bits;
            // A 24-bit DIB section of the requested size is selected into a memory DC. bits points
            // straight at its pixels, so drawing into the DC changes them.
            IntPtr hbm = CreateDIBSection(hScreenDC, ref bmi, 0, out bits, IntPtr.Zero, 0);
            if (hbm != IntPtr.Zero && bits != IntPtr.Zero)
            {
                IntPtr oldBm = SelectObject(memDC, hbm);
                RECT rc = new RECT { left = 0, top = 0, right = reqW, bottom = reqH };
                IntPtr magBrush = CreateSolidBrush(0x00FF00FF);
                IntPtr backBrush = CreateSolidBrush(0x00C8D0D4);
                // Rows are padded to a multiple of 4 bytes. A width of 161 needs 483 bytes and
                // takes 484, so a 161×120 image holds 58080 bytes.
                int rowStride = ((reqW * 3) + 3) & ~3;
                int imgSize = rowStride * reqH;
                byte[] pixels = new byte[imgSize];

                // Checks a PrintWindow capture. It copies the pixels and samples every 27th byte
                // as a blue, green, red triple. 'chroma' means some sample differs from the fill
                // (255, 0, 255), and 'ink' means some sample has a channel above 12. Both must
                // hold, so an untouched fill and a near-black image are both rejected.
                Func<bool> looksLikeControl = delegate ()
                {
                    Marshal.Copy(bits, pixels, 0, imgSize);
                    bool chroma = false;
                    bool ink = false;
                    for (int k = 0; k + 2 < imgSize; k += 27)
                    {
                        byte bb = pixels[k], gg = pixels[k + 1], rr = pixels[k + 2];
                        if (bb != 255 || gg != 0 || rr != 255) chroma = true;
                        if (bb > 12 || gg > 12 || rr > 12) ink = true;
                        if (chroma && ink) break;
                    }
                    return chroma && ink;
                };

                // Capture order: first IViewObject.Draw on a plain background, accepted whenever
                // it returns 0. Then PrintWindow of the AxHost window, of the form, and of the
                // form with flag 2. Each PrintWindow gets a fresh chroma fill and is kept only if
                // looksLikeControl agrees.
                bool printed = false;
                if (obj != null)
                {
                    IViewObject viewObj = obj as IViewObject;
                    if (viewObj != null)
                    {
                        FillRect(memDC, ref rc, backBrush);
                        if (viewObj.Draw(1, -1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, memDC, ref rc, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0)
                        {
                            Marshal.Copy(bits, pixels, 0, imgSize);
                            printed = true;
                        }
                    }
                }
                if (!printed && hAx != IntPtr.Zero)
                {
                    FillRect(memDC, ref rc, magBrush);
                    printed = PrintWindow(hAx, memDC, 0) && looksLikeControl();
                }
                if (!printed)
                {
                    FillRect(memDC, ref rc, magBrush);
                    printed = PrintWindow(hFrm, memDC, 0) && looksLikeControl();
                }
                if (!printed)
                {
                    FillRect(memDC, ref rc, magBrush);
                    printed = PrintWindow(hFrm, memDC, 2) && looksLikeControl();
                }
                DeleteObject(backBrush);
                DeleteObject(magBrush);

                if (printed)
                {
                    // The 54-byte header is the 14-byte file header plus the 40-byte info header.
                    // Fields not set stay 0, which means no compression and no palette. The DIB
                    // rows are already bottom-up and padded, so they are copied as they are.
                    int fileSize = 54 + imgSize;
                    byte[] fileBytes = new byte[fileSize];
                    fileBytes[0] = (byte)'B';
                    fileBytes[1] = (byte)'M';
                    BitConverter.GetBytes(fileSize).CopyTo(fileBytes, 2);
                    BitConverter.GetBytes(54).CopyTo(fileBytes, 10);
                    BitConverter.GetBytes(40).CopyTo(fileBytes, 14);
                    BitConverter.GetBytes(reqW).CopyTo(fileBytes, 18);
                    BitConverter.GetBytes(reqH).CopyTo(fileBytes, 22);
                    BitConverter.GetBytes((ushort)1).CopyTo(fileBytes, 26);
                    BitConverter.GetBytes((ushort)24).CopyTo(fileBytes, 28);
                    Buffer.BlockCopy(pixels, 0, fileBytes, 54, imgSize);
                    File.WriteAllBytes(outBmp, fileBytes);
                    Console.WriteLine("PREVIEW_OK");
                    Console.Out.Flush();
                }

                // The original bitmap is selected back before the DIB is deleted, because a bitmap
                // still selected into a DC cannot be deleted.
                SelectObject(memDC, oldBm);
                DeleteObject(hbm);
            }
            DeleteDC(memDC);
            ReleaseDC(IntPtr.Zero, hScreenDC);

            try { hostForm.Dispose(); } catch { }
            Environment.Exit(0);
            return 0;
        }
        catch { return 1; }
    }

    /// <summary>Captura el control alojado en un BMP de 24 bits; devuelve true si se escribio el archivo.</summary>
    private static bool CapturePreviewBmp(Form hostForm, DynAxHost ax, object obj, int reqW, int reqH, string outBmp)
    {
        IntPtr hFrm = hostForm.Handle;
        IntPtr hAx = ax != null ? ax.Handle : IntPtr.Zero;
        IntPtr hScreenDC = GetDC(IntPtr.Zero);
        IntPtr memDC = CreateCompatibleDC(hScreenDC);
        BITMAPINFO bmi = new BITMAPINFO();
        bmi.bmiHeader.biSize = 40;
        bmi.bmiHeader.biWidth = reqW;
        bmi.bmiHeader.biHeight = reqH;
        bmi.bmiHeader.biPlanes = 1;
        bmi.bmiHeader.biBitCount = 24;
        bmi.bmiHeader.biCompression = 0;
        IntPtr bits;
        IntPtr hbm = CreateDIBSection(hScreenDC, ref bmi, 0, out bits, IntPtr.Zero, 0);
        bool written = false;
        if (hbm != IntPtr.Zero && bits != IntPtr.Zero)
        {
            IntPtr oldBm = SelectObject(memDC, hbm);
            RECT rc = new RECT { left = 0, top = 0, right = reqW, bottom = reqH };
            IntPtr magBrush = CreateSolidBrush(0x00FF00FF);
            IntPtr backBrush = CreateSolidBrush(0x00C8D0D4);
            int rowStride = ((reqW * 3) + 3) & ~3;
            int imgSize = rowStride * reqH;
            byte[] pixels = new byte[imgSize];

            // Same test as in RunDesignPreviewMode, except that it returns as soon as both
            // conditions hold.
            Func<bool> looksLikeControl = delegate ()
            {
                Marshal.Copy(bits, pixels, 0, imgSize);
                bool chroma = false;
                bool ink = false;
                for (int k = 0; k + 2 < imgSize; k += 27)
                {
                    byte bb = pixels[k], gg = pixels[k + 1], rr = pixels[k + 2];
                    if (bb != 255 || gg != 0 || rr != 255) chroma = true;
                    if (bb > 12 || gg > 12 || rr > 12) ink = true;
                    if (chroma && ink) return true;
                }
                return false;
            };

            // Same capture order as RunDesignPreviewMode: Draw first, then the three PrintWindow
            // attempts on a chroma fill.
            bool printed = false;
            if (obj != null)
            {
                IViewObject viewObj = obj as IViewObject;
                if (viewObj != null)
                {
                    FillRect(memDC, ref rc, backBrush);
                    if (viewObj.Draw(1, -1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, memDC, ref rc, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0)
                    {
                        Marshal.Copy(bits, pixels, 0, imgSize);
                        printed = true;
                    }
                }
            }
            if (!printed && hAx != IntPtr.Zero)
            {
                FillRect(memDC, ref rc, magBrush);
                printed = PrintWindow(hAx, memDC, 0) && looksLikeControl();
            }
            if (!printed)
            {
                FillRect(memDC, ref rc, magBrush);
                printed = PrintWindow(hFrm, memDC, 0) && looksLikeControl();
            }
            if (!printed)
            {
                FillRect(memDC, ref rc, magBrush);
                printed = PrintWindow(hFrm, memDC, 2) && looksLikeControl();
            }
            DeleteObject(backBrush);
            DeleteObject(magBrush);

            if (printed)
            {
                int fileSize = 54 + imgSize;
                byte[] fileBytes = new byte[fileSize];
                fileBytes[0] = (byte)'B';
                fileBytes[1] = (byte)'M';
                BitConverter.GetBytes(fileSize).CopyTo(fileBytes, 2);
                BitConverter.GetBytes(54).CopyTo(fileBytes, 10);
                BitConverter.GetBytes(40).CopyTo(fileBytes, 14);
                BitConverter.GetBytes(reqW).CopyTo(fileBytes, 18);
                BitConverter.GetBytes(reqH).CopyTo(fileBytes, 22);
                BitConverter.GetBytes((ushort)1).CopyTo(fileBytes, 26);
                BitConverter.GetBytes((ushort)24).CopyTo(fileBytes, 28);
                Buffer.BlockCopy(pixels, 0, fileBytes, 54, imgSize);
                File.WriteAllBytes(outBmp, fileBytes);
                written = true;
            }

            SelectObject(memDC, oldBm);
            DeleteObject(hbm);
        }
        DeleteDC(memDC);
        ReleaseDC(IntPtr.Zero, hScreenDC);
        return written;
    }

    /// <summary>Vista previa reutilizando un control ya alojado mientras no cambien objetivo ni estado.</summary>
    private static bool HandleWarmPreview(string target, int reqW, int reqH, string outBmp, string kvFile, string stateSig, string stateFile)
    {
        Guid clsid = Guid.Empty;
        if (!Guid.TryParse(target, out clsid))
        {
            Type pt = Type.GetTypeFromProgID(target, false);
            if (pt != null) clsid = pt.GUID;
        }
        if (clsid == Guid.Empty)
            return false;

        // State is reloaded when the control is new, the target changed, or the state signature
        // differs from the last one. Example: two PREVIEW calls with the same target and signature
        // reuse the control and skip reading the state file.
        bool reloadState = s_pvObj == null || s_pvForm == null || s_pvForm.IsDisposed
            || !string.Equals(s_pvTarget, target, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(s_pvStateSig, stateSig, StringComparison.Ordinal);
        // A different target (compared case-insensitively), a lost instance or a disposed form
        // leads to a new form and AxHost, and the old form is disposed first.
        if (s_pvObj == null || s_pvForm == null || s_pvForm.IsDisposed
            || !string.Equals(s_pvTarget, target, StringComparison.OrdinalIgnoreCase))
        {
            if (s_pvForm != null)
            {
                try { s_pvForm.Dispose(); } catch { }
            }
            s_pvForm = new Form();
            s_pvForm.FormBorderStyle = FormBorderStyle.None;
            s_pvForm.ShowInTaskbar = false;
            s_pvForm.StartPosition = FormStartPosition.Manual;
            s_pvForm.Location = new Point(8, 8);
            s_pvForm.ClientSize = new Size(reqW, reqH);
            s_pvAx = new DynAxHost(clsid.ToString());
            s_pvAx.BeginInit();
            s_pvAx.Dock = DockStyle.Fill;
            s_pvForm.Controls.Add(s_pvAx);
            s_pvAx.EndInit();
            s_pvForm.CreateControl();
            s_pvAx.CreateControl();
            MakeGhostParkingWindow(s_pvForm.Handle);
            ShowWindow(s_pvForm.Handle, SW_SHOWNA);
            MakeGhostParkingWindow(s_pvForm.Handle);
            Application.DoEvents();
            s_pvObj = s_pvAx.OcxInstance;
            s_pvTarget = target;
            reloadState = true;
        }
        if (s_pvObj == null)
            return false;

        if (s_pvForm.ClientSize.Width != reqW || s_pvForm.ClientSize.Height != reqH)
            s_pvForm.ClientSize = new Size(reqW, reqH);

        if (reloadState)
        {
            // The state file is parsed twice: once without picture entries, kept as the base bag,
            // and once in full for the control.
            s_pvBaseBagNoPic = null;
            if (!string.IsNullOrEmpty(stateFile) && File.Exists(stateFile))
            {
                byte[] stateData = File.ReadAllBytes(stateFile);
                s_pvBaseBagNoPic = ParseLbpbBag(stateData, true);
                LoadPersistStateBytes(s_pvObj, stateData);
            }
            s_pvStateSig = stateSig;
        }
        else if (s_pvBaseBagNoPic != null)
        {
            // With the state unchanged, the base bag is loaded again so the previous request's
            // key-value edits are undone before this request's edits. Redraw stays off until
            // ApplyKvProperties finishes, or is turned on below when there is no key-value file.
            IPersistPropertyBag pb = s_pvObj as IPersistPropertyBag;
            if (pb != null)
            {
                SetControlRedrawQuiet(s_pvObj, false);
                try { pb.Load(s_pvBaseBagNoPic, IntPtr.Zero); }
                catch { }
            }
        }

        if (!string.IsNullOrEmpty(kvFile) && File.Exists(kvFile))
        {
            string kv = File.ReadAllText(kvFile, Encoding.UTF8);
            ApplyKvProperties(s_pvObj, s_pvObj.GetType(), kv);
        }
        else
        {
            SetControlRedrawQuiet(s_pvObj, true);
        }

        // The form is shown only for the capture, and the finally block hides it again even if the
        // capture throws.
        ShowWindow(s_pvForm.Handle, SW_SHOWNA);
        MakeGhostParkingWindow(s_pvForm.Handle);
        RefreshControlVisual(s_pvObj, 0);
        PumpWin32Messages();
        try
        {
            return CapturePreviewBmp(s_pvForm, s_pvAx, s_pvObj, reqW, reqH, outBmp);
        }
        finally
        {
            if (s_pvForm != null && !s_pvForm.IsDisposed)
                ShowWindow(s_pvForm.Handle, SW_HIDE);
        }
    }

    /// <summary>
    /// Callback from a Latch DLL's event hook. argv is an array of 16-byte entries, with a 32-bit
    /// type tag at offset 0 and the value at offset 8. Tags: 1 Int64, 2 double, 3 pointer to UTF-8
    /// text, 4 bool byte, 8 pointer to a block with a data pointer at 0 and a 32-bit length at 4
    /// (32-bit pointers). Other tags go out as "N:". These events always carry id 0: they are only
    /// queued, never answered inline, so ByRef changes cannot flow back. The host window set by
    /// SET_NOTIFY_HWND is told that events wait.
    /// </summary>
    private static void NativeOcxCallback(int oid, IntPtr eventNamePtr, int argc, IntPtr argvPtr)
    {
        string evName = PtrToUtf8(eventNamePtr);
        // Callbacks without an event name are dropped.
        if (string.IsNullOrEmpty(evName))
            return;

        StringBuilder line = new StringBuilder();
        line.Append(oid.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(ToB64(evName)).Append("\t0\t").Append(argc.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < argc && argvPtr != IntPtr.Zero; i++)
        {
            IntPtr ptr = IntPtr.Add(argvPtr, i * 16);
            int t = Marshal.ReadInt32(ptr, 0);
            if (t == 1)
            {
                long v = Marshal.ReadInt64(ptr, 8);
                line.Append("\tI:").Append(v.ToString(CultureInfo.InvariantCulture));
            }
            else if (t == 2)
            {
                byte[] b = new byte[8];
                Marshal.Copy(IntPtr.Add(ptr, 8), b, 0, 8);
                double d = BitConverter.ToDouble(b, 0);
                line.Append("\tD:").Append(d.ToString("R", CultureInfo.InvariantCulture));
            }
            else if (t == 3)
            {
                IntPtr su = Marshal.ReadIntPtr(ptr, 8);
                line.Append("\tS:").Append(ToB64(PtrToUtf8(su)));
            }
            else if (t == 4)
            {
                bool v = Marshal.ReadByte(ptr, 8) != 0;
                line.Append("\tB:").Append(v ? "1" : "0");
            }
            else if (t == 8)
            {
                IntPtr pArr = Marshal.ReadIntPtr(ptr, 8);
                if (pArr != IntPtr.Zero)
                {
                    IntPtr pData = Marshal.ReadIntPtr(pArr, 0);
                    int cBytes = Marshal.ReadInt32(pArr, 4);
                    if (pData != IntPtr.Zero && cBytes > 0)
                    {
                        byte[] arr = new byte[cBytes];
                        Marshal.Copy(pData, arr, 0, cBytes);
                        line.Append("\tY:").Append(Convert.ToBase64String(arr));
                    }
                    else
                    {
                        line.Append("\tY:");
                    }
                }
                else
                {
                    line.Append("\tY:");
                }
            }
            else
            {
                line.Append("\tN:");
            }
        }

        PendingEvents.Enqueue(line.ToString());
        NotifyHostEventReady();
    }

    /// <summary>
    /// Registers a native callback with the Latch DLL for an object that DLL created. The closure
    /// carries the id, so the context pointer stays zero. Returns false when the id has no raw
    /// pointer or module, or the DLL lacks LatchSetControlEventCallback. ADVISE then falls back to
    /// connection points.
    /// </summary>
    private static bool HookNativeLatchEvents(int oid)
    {
        IntPtr pDisp, hMod;
        if (!NativeLatchDispatchPtrs.TryGetValue(oid, out pDisp) ||
            !NativeLatchModules.TryGetValue(oid, out hMod))
            return false;

        IntPtr pSet = GetProcAddress(hMod, "LatchSetControlEventCallback");
        if (pSet == IntPtr.Zero)
            return false;

        var setter = (LatchSetControlEventCallbackDelegate)Marshal.GetDelegateForFunctionPointer(
            pSet, typeof(LatchSetControlEventCallbackDelegate));
        LatchOcxEventCallbackDelegate cb = delegate (IntPtr ctx, IntPtr evNamePtr, int argc, IntPtr argvPtr)
        {
            NativeOcxCallback(oid, evNamePtr, argc, argvPtr);
        };
        PinnedNativeDelegates.Add(cb);
        setter(pDisp, cb, IntPtr.Zero);
        return true;
    }

    /// <summary>
    /// Handles the three Latch command-line modes on a DLL loaded for this call and freed on every
    /// exit. --inspect-latch prints the LatchGetTypeLibJson text and returns 1 if it is missing or
    /// empty. The register modes call DllRegisterServer or DllUnregisterServer and print the JSON
    /// if available. They return 0 only for a non-negative HRESULT, and a missing entry counts as
    /// -1.
    /// </summary>
    private static int RunLatchMetaMode(string mode, string dllPath)
    {
        if (string.IsNullOrEmpty(dllPath) || !File.Exists(dllPath))
            return 1;
        IntPtr hMod = LoadLibraryExW(dllPath, IntPtr.Zero, 0x00000008);
        if (hMod == IntPtr.Zero)
            return 1;
        try
        {
            if (mode == "--inspect-latch")
            {
                IntPtr pInsp = GetProcAddress(hMod, "LatchGetTypeLibJson");
                if (pInsp == IntPtr.Zero)
                    return 1;
                var fnInsp = (LatchGetTypeLibJsonDelegate)Marshal.GetDelegateForFunctionPointer(
                    pInsp, typeof(LatchGetTypeLibJsonDelegate));
                IntPtr jsonPtr = fnInsp();
                string json = PtrToUtf8(jsonPtr);
                if (string.IsNullOrEmpty(json))
                    return 1;
                Console.WriteLine(json);
                return 0;
            }

            if (mode == "--register-latch" || mode == "--unregister-latch")
            {
                string entry = mode == "--unregister-latch" ? "DllUnregisterServer" : "DllRegisterServer";
                IntPtr pReg = GetProcAddress(hMod, entry);
                int regHr = -1;
                if (pReg != IntPtr.Zero)
                {
                    var fnReg = (DllRegServerDelegate)Marshal.GetDelegateForFunctionPointer(
                        pReg, typeof(DllRegServerDelegate));
                    regHr = fnReg();
                }

                IntPtr pInsp = GetProcAddress(hMod, "LatchGetTypeLibJson");
                if (pInsp != IntPtr.Zero)
                {
                    var fnInsp = (LatchGetTypeLibJsonDelegate)Marshal.GetDelegateForFunctionPointer(
                        pInsp, typeof(LatchGetTypeLibJsonDelegate));
                    IntPtr jsonPtr = fnInsp();
                    string json = PtrToUtf8(jsonPtr);
                    if (!string.IsNullOrEmpty(json))
                        Console.WriteLine(json);
                }
                return regHr >= 0 ? 0 : 1;
            }

            return 1;
        }
        finally
        {
            FreeLibrary(hMod);
        }
    }

    /// <summary>
    /// Keeps a window shown yet practically invisible. It is made layered with alpha 1 of 255,
    /// click-through, never activated and absent from the taskbar, then disabled and sent to the
    /// bottom of the z-order without moving or resizing. Callers apply it both before and after
    /// ShowWindow.
    /// </summary>
    private static void MakeGhostParkingWindow(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero) return;
        int ge = GetWindowLongA(hWnd, GWL_EXSTYLE);
        ge |= WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT;
        SetWindowLongA(hWnd, GWL_EXSTYLE, ge);
        SetLayeredWindowAttributes(hWnd, 0, 1, LWA_ALPHA);
        Win32EnableWindow(hWnd, false);
        SetWindowPos(hWnd, new IntPtr(1), 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Like MakeGhostParkingWindow, but fully transparent (alpha 0) and moved to -32000,-32000.
    /// CreateHostedAxForm applies it to the forms it builds.
    /// </summary>
    private static void MakeHiddenOffscreenParking(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero) return;
        int ge = GetWindowLongA(hWnd, GWL_EXSTYLE);
        ge |= WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT;
        SetWindowLongA(hWnd, GWL_EXSTYLE, ge);
        SetLayeredWindowAttributes(hWnd, 0, 0, LWA_ALPHA);
        Win32EnableWindow(hWnd, false);
        SetWindowPos(hWnd, new IntPtr(1), -32000, -32000, 0, 0,
            SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Calls the object's public Refresh method by late binding and ignores objects without one.
    /// For a positive id with a live hosted form, it then invalidates the form and its children and
    /// paints them at once. Id 0 refreshes the object only.
    /// </summary>
    private static void RefreshControlVisual(object obj, int oid)
    {
        if (obj != null)
        {
            try
            {
                obj.GetType().InvokeMember("Refresh", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
                    null, obj, null);
            }
            catch { }
        }
        Form formHost;
        if (oid > 0 && HostedForms.TryGetValue(oid, out formHost) && formHost != null && !formHost.IsDisposed)
        {
            formHost.Invalidate(true);
            formHost.Update();
        }
    }

    /// <summary>
    /// The set is copied and cleared before refreshing, so ids marked again during a refresh wait
    /// for the next call. Ids no longer in Objects are skipped.
    /// </summary>
    private static void FlushDirtyVisuals()
    {
        if (DirtyHostedOids.Count == 0)
            return;
        int[] dirty = new int[DirtyHostedOids.Count];
        DirtyHostedOids.CopyTo(dirty);
        DirtyHostedOids.Clear();
        foreach (int oid in dirty)
        {
            object obj;
            if (Objects.TryGetValue(oid, out obj))
                RefreshControlVisual(obj, oid);
        }
    }

    /// <summary>
    /// Builds a borderless off-screen form with a w×h AxHost for the CLSID and returns it hidden,
    /// with the instance in outObj. If no instance came up, outObj is null, the form is still
    /// returned, and callers dispose it. If a child window class starts with 'Thunder' and the
    /// control has IViewObject, a ViewObjectSurface is laid over the AxHost. Otherwise the AxHost
    /// fills the form.
    /// </summary>
    private static Form CreateHostedAxForm(Guid clsid, int w, int h, out object outObj)
    {
        outObj = null;
        Form fForm = new Form();
        fForm.FormBorderStyle = FormBorderStyle.None;
        fForm.ShowInTaskbar = false;
        fForm.StartPosition = FormStartPosition.Manual;
        fForm.Location = new Point(-32000, -32000);
        fForm.BackColor = Color.FromArgb(212, 208, 200);
        fForm.ClientSize = new Size(w, h);
        DynAxHost fHost = new DynAxHost(clsid.ToString());
        fHost.BeginInit();
        fHost.Location = new Point(0, 0);
        fHost.Size = new Size(w, h);
        fForm.Controls.Add(fHost);
        fHost.EndInit();
        fForm.CreateControl();
        fHost.CreateControl();
        MakeHiddenOffscreenParking(fForm.Handle);
        // The form is shown while parked and hidden again before returning, on both return paths.
        ShowWindow(fForm.Handle, SW_SHOWNA);
        MakeHiddenOffscreenParking(fForm.Handle);
        Application.DoEvents();
        object fObj = fHost.OcxInstance;
        outObj = fObj;
        if (fObj == null)
        {
            ShowWindow(fForm.Handle, SW_HIDE);
            return fForm;
        }
        IntPtr hThunderUc = IntPtr.Zero;
        EnumChildWindows(fForm.Handle, delegate (IntPtr ch, IntPtr lp)
        {
            StringBuilder cn = new StringBuilder(64);
            GetClassNameA(ch, cn, 64);
            if (cn.ToString().StartsWith("Thunder", StringComparison.OrdinalIgnoreCase))
            {
                hThunderUc = ch;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        IViewObject viewObj = fObj as IViewObject;
        if (hThunderUc != IntPtr.Zero && viewObj != null)
        {
            fHost.Location = new Point(0, 0);
            ViewObjectSurface surface = new ViewObjectSurface(viewObj, fObj, fHost, hThunderUc);
            surface.Dock = DockStyle.Fill;
            fForm.Controls.Add(surface);
            surface.BringToFront();
            surface.CreateControl();
        }
        else
        {
            fHost.Dock = DockStyle.Fill;
        }
        ShowWindow(fForm.Handle, SW_HIDE);
        return fForm;
    }

    /// <summary>
    /// Only Draw is declared. It is the first method after IUnknown, so it matches the first vtable
    /// slot.
    /// </summary>
    [ComImport, Guid("0000010D-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IViewObject
    {
        [PreserveSig]
        int Draw(uint dwDrawAspect, int lindex, IntPtr pvAspect, IntPtr ptd, IntPtr hdcTargetDev,
            IntPtr hdcDraw, ref RECT lprcBounds, IntPtr lprcWBounds, IntPtr pfnContinue, IntPtr dwContinue);
    }

    /// <summary>
    /// Lies over the AxHost of a control whose UserControl window does not paint while its form is
    /// hidden, and shows the control by asking it to draw itself with IViewObject.Draw (content
    /// aspect, whole object) into this surface, at the surface's size, on every paint. It holds
    /// the instance and the AxHost it covers, so they live as long as the surface does, and brings
    /// the UserControl window's own pending paint up to date before each draw.
    /// </summary>
    private class ViewObjectSurface : Control
    {
        private readonly IViewObject viewObject;
        private readonly object ocx;
        private readonly AxHost coveredHost;
        private readonly IntPtr userControlHwnd;

        public ViewObjectSurface(IViewObject viewObj, object obj, AxHost host, IntPtr hUserControl)
        {
            viewObject = viewObj;
            ocx = obj;
            coveredHost = host;
            userControlHwnd = hUserControl;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            UpdateWindow(userControlHwnd);
            RECT rc = new RECT { left = 0, top = 0, right = ClientSize.Width, bottom = ClientSize.Height };
            // GetHdc locks the Graphics object, and ReleaseHdc in finally unlocks it even if Draw
            // throws.
            IntPtr hdc = e.Graphics.GetHdc();
            try
            {
                viewObject.Draw(1, -1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, hdc, ref rc, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                e.Graphics.ReleaseHdc(hdc);
            }
        }
    }

    private static byte[] DecodeStateArg(string arg)
    {
        if (string.IsNullOrEmpty(arg)) return null;
        try
        {
            if (arg[0] == '@')
            {
                string sf = arg.Substring(1);
                if (!File.Exists(sf)) return null;
                string b64 = File.ReadAllText(sf, Encoding.ASCII);
                try { File.Delete(sf); } catch { }
                return string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
            }
            return Convert.FromBase64String(arg);
        }
        catch { return null; }
    }

    /// <summary>
    /// Sets a Redraw property by late binding when the control has one, and leaves other controls
    /// alone. State loading, previews and key-value edits bracket bulk changes with false and then
    /// true.
    /// </summary>
    private static void SetControlRedrawQuiet(object obj, bool redraw)
    {
        if (obj == null) return;
        try
        {
            obj.GetType().InvokeMember("Redraw", BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty,
                null, obj, new object[] { redraw });
        }
        catch { }
    }

    /// <summary>
    /// LoadPersistState prefiere IPropertyBag (LBPB); si falla usa IPersistStreamInit legado.
    /// Toda carga va enmarcada con SetControlRedraw(false)/(true) y Refresh final para evitar
    /// pintados intermedios.
    /// </summary>
    private static void LoadPersistStateBytes(object obj, byte[] data)
    {
        if (obj == null || data == null || data.Length == 0) return;
        try
        {
            SetControlRedrawQuiet(obj, false);

            // Data starting with 'LBPB' goes to IPersistPropertyBag. Other data, or LBPB data for
            // an object without that interface, goes to IPersistStreamInit.Load as a stream.
            DictPropBag bag = ParseLbpbBag(data, false);
            if (bag != null)
            {
                var pb = obj as IPersistPropertyBag;
                if (pb != null)
                {
                    pb.Load(bag, IntPtr.Zero);
                    SetControlRedrawQuiet(obj, true);
                    RefreshControlVisual(obj, 0);
                    return;
                }
            }

            IPersistStreamInit psi = obj as IPersistStreamInit;
            if (psi == null)
            {
                SetControlRedrawQuiet(obj, true);
                return;
            }

            // The bytes are copied into global memory, and the stream is created with
            // delete-on-release, so releasing the stream frees that memory.
            IntPtr hMem = GlobalAlloc(0x0002, new UIntPtr((uint)data.Length));
            if (hMem == IntPtr.Zero)
            {
                SetControlRedrawQuiet(obj, true);
                return;
            }
            IntPtr pMem = GlobalLock(hMem);
            if (pMem != IntPtr.Zero)
            {
                Marshal.Copy(data, 0, pMem, data.Length);
                GlobalUnlock(hMem);
            }
            System.Runtime.InteropServices.ComTypes.IStream stream;
            if (CreateStreamOnHGlobal(hMem, true, out stream) == 0 && stream != null)
            {
                psi.Load(stream);
                Marshal.ReleaseComObject(stream);
            }
            SetControlRedrawQuiet(obj, true);
            RefreshControlVisual(obj, 0);
        }
        catch
        {
            SetControlRedrawQuiet(obj, true);
        }
    }

    /// <summary>
    /// Loads a state file when it exists. A missing path does nothing, and read errors are ignored.
    /// </summary>
    private static void LoadPersistState(object obj, string stateFile)
    {
        if (obj == null || string.IsNullOrEmpty(stateFile) || !File.Exists(stateFile)) return;
        try
        {
            LoadPersistStateBytes(obj, File.ReadAllBytes(stateFile));
        }
        catch { }
    }

    /// <summary>Guarda estado via IPropertyBag (formato LBPB) o IPersistStreamInit fallback.</summary>
    private static byte[] SavePersistStateBytes(object obj)
    {
        // Format: "LBPB", an Int32 count, then for each entry a BinaryWriter string (7-bit length
        // prefix, UTF-8) for the name, a one-byte tag and the value. Tags: 1 bool, 2 Int16, 3
        // Int32, 4 Int64, 5 float, 6 double, 7 string, 8 Int32 length plus bytes, 9 byte. An
        // unsigned value too large for its signed tag takes the next wider one. Example:
        // one entry Caption="Hi" is 'LBPB' 01 00 00 00, 07 "Caption", 07, 02 "Hi".
        if (obj == null) return null;
        try
        {
            // Save is asked to clear the dirty flag and to write all properties. Only values of
            // the listed types are kept, and others such as object or decimal values are dropped.
            // When nothing is left, the stream format is tried.
            IPersistPropertyBag pb = obj as IPersistPropertyBag;
            if (pb != null)
            {
                DictPropBag bag = new DictPropBag();
                if (pb.Save(bag, true, true) == 0 && bag.Bag.Count > 0)
                {
                    using (MemoryStream ms = new MemoryStream())
                    using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8))
                    {
                        bw.Write(new byte[] { (byte)'L', (byte)'B', (byte)'P', (byte)'B' });
                        List<KeyValuePair<string, object>> pairs = new List<KeyValuePair<string, object>>();
                        foreach (var kv in bag.Bag)
                        {
                            object v = kv.Value;
                            if (v is bool || v is short || v is ushort || v is int || v is uint
                                || v is long || v is float || v is double || v is string
                                || v is byte[] || v is byte)
                                pairs.Add(kv);
                        }
                        bw.Write(pairs.Count);
                        foreach (var kv in pairs)
                        {
                            bw.Write(kv.Key);
                            object v = kv.Value;
                            // Example: ushort 40000 is above short.MaxValue, so it is written with
                            // tag 3 as an Int32, and uint 3000000000 goes to tag 4.
                            if (v is bool) { bw.Write((byte)1); bw.Write((bool)v); }
                            else if (v is short || v is ushort && (ushort)v <= short.MaxValue) { bw.Write((byte)2); bw.Write(Convert.ToInt16(v)); }
                            else if (v is int || v is ushort || v is uint && (uint)v <= int.MaxValue) { bw.Write((byte)3); bw.Write(Convert.ToInt32(v)); }
                            else if (v is long || v is uint) { bw.Write((byte)4); bw.Write(Convert.ToInt64(v)); }
                            else if (v is float) { bw.Write((byte)5); bw.Write((float)v); }
                            else if (v is double) { bw.Write((byte)6); bw.Write((double)v); }
                            else if (v is string) { bw.Write((byte)7); bw.Write((string)v); }
                            else if (v is byte[]) { byte[] bytes = (byte[])v; bw.Write((byte)8); bw.Write(bytes.Length); bw.Write(bytes); }
                            else if (v is byte) { bw.Write((byte)9); bw.Write((byte)v); }
                        }
                        bw.Flush();
                        if (pairs.Count > 0)
                            return ms.ToArray();
                    }
                }
            }

            // Fallback: the object saves into a stream over new global memory, and the bytes are
            // copied out through GetHGlobalFromStream. Releasing the stream frees the memory.
            IPersistStreamInit psi = obj as IPersistStreamInit;
            if (psi == null) return null;
            System.Runtime.InteropServices.ComTypes.IStream stream;
            if (CreateStreamOnHGlobal(IntPtr.Zero, true, out stream) == 0 && stream != null)
            {
                byte[] outData = null;
                if (psi.Save(stream, true) == 0)
                {
                    IntPtr hGlobal;
                    if (GetHGlobalFromStream(stream, out hGlobal) == 0 && hGlobal != IntPtr.Zero)
                    {
                        int sz = (int)(uint)GlobalSize(hGlobal);
                        if (sz > 0)
                        {
                            IntPtr pBuf = GlobalLock(hGlobal);
                            if (pBuf != IntPtr.Zero)
                            {
                                outData = new byte[sz];
                                Marshal.Copy(pBuf, outData, 0, sz);
                                GlobalUnlock(hGlobal);
                            }
                        }
                    }
                }
                Marshal.ReleaseComObject(stream);
                return outData;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads an LBPB blob into a DictPropBag. It returns null for data shorter than 8 bytes or
    /// without the 'LBPB' mark. _ExtentX and _ExtentY are never stored, so loading never applies
    /// the saved extent, and excludePicture also drops PictureArr and PicturePresent. Truncated
    /// data throws EndOfStreamException to the caller.
    /// </summary>
    private static DictPropBag ParseLbpbBag(byte[] data, bool excludePicture)
    {
        if (data == null || data.Length < 8 || data[0] != (byte)'L' || data[1] != (byte)'B'
            || data[2] != (byte)'P' || data[3] != (byte)'B')
            return null;
        DictPropBag outputBag = new DictPropBag();
        using (MemoryStream ms = new MemoryStream(data, 4, data.Length - 4))
        using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8))
        {
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string key = br.ReadString();
                byte tag = br.ReadByte();
                bool isExtent = key.Equals("_ExtentX", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("_ExtentY", StringComparison.OrdinalIgnoreCase);
                if (excludePicture)
                {
                    if (key.Equals("PictureArr", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("PicturePresent", StringComparison.OrdinalIgnoreCase))
                        isExtent = true;
                }
                object val = null;
                switch (tag)
                {
                    case 1: val = br.ReadBoolean(); break;
                    case 2: val = br.ReadInt16(); break;
                    case 3: val = br.ReadInt32(); break;
                    case 4: val = br.ReadInt64(); break;
                    case 5: val = br.ReadSingle(); break;
                    case 6: val = br.ReadDouble(); break;
                    case 7: val = br.ReadString(); break;
                    case 8:
                    {
                        int len = br.ReadInt32();
                        val = br.ReadBytes(len);
                        break;
                    }
                    // A tag outside 1..9 reads no value, and its entry is not stored.
                    case 9: val = br.ReadByte(); break;
                }
                if (!isExtent && val != null)
                    outputBag.Bag[key] = val;
            }
        }
        return outputBag;
    }

    /// <summary>
    /// Writes the file only when some state was produced, so an empty result leaves an existing
    /// file untouched.
    /// </summary>
    private static void SavePersistState(object obj, string stateFile)
    {
        if (obj == null || string.IsNullOrEmpty(stateFile)) return;
        try
        {
            byte[] data = SavePersistStateBytes(obj);
            if (data != null && data.Length > 0)
                File.WriteAllBytes(stateFile, data);
        }
        catch { }
    }

    /// <summary>Aplica propiedades en lineas nombre\tvalor con Redraw suspendido.</summary>
    private static void ApplyKvProperties(object obj, Type comType, string kvSpec)
    {
        if (obj == null || comType == null || string.IsNullOrEmpty(kvSpec)) return;

        // Suspende Redraw mientras se aplican las propiedades.
        SetControlRedrawQuiet(obj, false);
        try
        {
        var lines = kvSpec.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string raw in lines)
        {
            // Each line is 'name\tvalue'. A trailing CR is dropped, and a line with no tab or an
            // empty name is skipped.
            string ln = raw.TrimEnd('\r');
            int tab = ln.IndexOf('\t');
            if (tab <= 0) continue;
            string propName = ln.Substring(0, tab);
            string strVal = ln.Substring(tab + 1);
            object parsedVal = strVal;
            // Intentar convertir a tipo nativo
            int spOp = strVal.IndexOf(" - ", StringComparison.Ordinal);
            string leadNum = spOp > 0 ? strVal.Substring(0, spOp).Trim() : null;
            // '#RRGGBB' becomes a COLORREF int with blue in the high byte. For example, '#FF8000'
            // gives r 255, g 128, b 0 and the value 0x0080FF (33023).
            if (strVal.StartsWith("#") && strVal.Length == 7)
            {
                // Color COM: BGR 32-bit (COLORREF little-endian)
                try
                {
                    int r = Convert.ToInt32(strVal.Substring(1, 2), 16);
                    int gv = Convert.ToInt32(strVal.Substring(3, 2), 16);
                    int b = Convert.ToInt32(strVal.Substring(5, 2), 16);
                    parsedVal = (b << 16) | (gv << 8) | r;
                }
                catch { }
            }
            else
            {
                bool bx; int ix; double dx;
                // Otherwise the first match wins: a bool ('True', 'false'), a whole int, the
                // leading number, then a double. Anything else stays the original string.
                if (bool.TryParse(strVal, out bx)) parsedVal = bx;
                else if (int.TryParse(strVal, NumberStyles.Integer, CultureInfo.InvariantCulture, out ix)) parsedVal = ix;
                else if (leadNum != null && int.TryParse(leadNum, NumberStyles.Integer, CultureInfo.InvariantCulture, out ix))
                    parsedVal = ix;
                else if (double.TryParse(strVal, NumberStyles.Float, CultureInfo.InvariantCulture, out dx)) parsedVal = dx;
                // Strings dejados como string
            }
            // The converted value is set first. If that throws, for instance on a type mismatch,
            // the raw text is tried, and a second failure skips the property.
            try
            {
                comType.InvokeMember(propName,
                    BindingFlags.SetProperty | BindingFlags.IgnoreCase,
                    null, obj, new object[] { parsedVal });
            }
            catch
            {
                // Si el tipo no coincide, intentar como string
                try
                {
                    comType.InvokeMember(
                        propName,
                        BindingFlags.SetProperty | BindingFlags.IgnoreCase,
                        null,
                        obj,
                        new object[] { strVal });
                }
                catch { }
            }
        }
        }
        finally
        {
            SetControlRedrawQuiet(obj, true);
        }
    }

    /// <summary>
    /// Runs one tab-separated protocol line and normally writes one reply line, which the sink
    /// writes instead when an inline event answers POLLEVENTS. Text fields are Base64 UTF-8, and
    /// ids are decimal. Exceptions become 'ERR\t&lt;Base64 message&gt;', with
    /// TargetInvocationException unwrapped to its inner error. Returns false only for QUIT, and a
    /// command with too few fields gets the unknown-command error.
    /// </summary>
    private static bool HandleCommand(string line)
    {
        string[] parts = line.Split('\t');
        string cmd = parts[0];

        try
        {
            if (cmd == "QUIT")
            {
                Console.WriteLine("OK");
                FlushReply();
                return false;
            }

            // SET_NOTIFY_HWND <decimal handle>: switches notifications to that window, and
            // notifies at once if events are already queued.
            if (cmd == "SET_NOTIFY_HWND" && parts.Length >= 2)
            {
                long hlong = long.Parse(parts[1], CultureInfo.InvariantCulture);
                NotifyHwnd = new IntPtr(hlong);
                HostNotifyPosted = false;
                if (!PendingEvents.IsEmpty)
                    NotifyHostEventReady();
                Console.WriteLine("OK");
            }
            else if (cmd == "CREATE" && parts.Length >= 2)
            {
                // CREATE <Base64 target> tries, in order: a Latch DLL named as 'dll!ProgID', a
                // registered 32-bit Latch DLL (only for targets without '!'), an ActiveX control
                // in a hidden AxHost form, a plain COM instance, and the registry Latch lookup
                // again. It replies 'OK\t<id>' or ERR. Latch objects get no window here, and
                // HOST_EMBED makes one.
                string target = FromB64(parts[1]);
                object obj = null;
                Form hostForm = null;
                IntPtr rawPtrLatch = IntPtr.Zero, modLatch = IntPtr.Zero;

                // Prioridad 1: "path.ocx!ProgID" — path explícito a la DLL Latch.
                int bangLatch = target.IndexOf('!');
                if (bangLatch > 0)
                {
                    string dllPathLatch = target.Substring(0, bangLatch).Trim();
                    string progIdLatch  = target.Substring(bangLatch + 1).Trim();
                    try { dllPathLatch = Path.GetFullPath(dllPathLatch); } catch { }
                    if (File.Exists(dllPathLatch))
                        TryCreateLatchComObject(dllPathLatch, progIdLatch, false, 160, 120,
                            out hostForm, out obj, out rawPtrLatch, out modLatch);
                }

                // Prioridad 2: DLL Latch x86 registrada para el ProgID/CLSID.
                string dllPathReg = (obj == null && bangLatch < 0) ? TryFindLatchDllFromRegistry(target) : null;
                if (obj == null && !string.IsNullOrEmpty(dllPathReg))
                    TryCreateLatchComObject(dllPathReg, target, false, 160, 120, out hostForm, out obj,
                        out rawPtrLatch, out modLatch);

                // A Latch object is registered and answered at once, with its raw pointer and
                // module kept for ADVISE, HOST_EMBED and RELEASE.
                if (obj != null)
                {
                    int oid = nextObjId++;
                    Objects[oid] = obj;
                    ObjectTargets[oid] = target;
                    if (rawPtrLatch != IntPtr.Zero)
                        NativeLatchDispatchPtrs[oid] = rawPtrLatch;
                    if (modLatch != IntPtr.Zero)
                        NativeLatchModules[oid] = modLatch;
                    Console.WriteLine("OK\t" + oid.ToString(CultureInfo.InvariantCulture));
                    FlushReply();
                    return true;
                }

                Guid clsid = Guid.Empty;
                Type progidType = null;
                if (!Guid.TryParse(target, out clsid))
                {
                    progidType = Type.GetTypeFromProgID(target, false);
                    if (progidType != null) clsid = progidType.GUID;
                }
                else
                    progidType = Type.GetTypeFromCLSID(clsid, false);

                if (progidType == null && clsid == Guid.Empty)
                {
                    Console.WriteLine("ERR\t" + ToB64("ProgID no encontrado en 32-bit: " + target));
                    FlushReply();
                    return true;
                }

                // A CLSID with a 'Control' subkey in HKCR is hosted as an ActiveX control, and any
                // other class is created bare.
                bool isActiveXControl = false;
                if (clsid != Guid.Empty)
                {
                    try
                    {
                        using (RegistryKey ctl = Registry.ClassesRoot.OpenSubKey("CLSID\\{" + clsid.ToString() + "}\\Control"))
                        {
                            if (ctl != null) isActiveXControl = true;
                        }
                    }
                    catch { }
                }

                if (isActiveXControl)
                {
                    try
                    {
                        hostForm = CreateHostedAxForm(clsid, 160, 120, out obj);
                        // The form is kept hidden, and HOST_EMBED later returns its handle. A form
                        // whose AxHost gave no instance is disposed.
                        if (obj == null && hostForm != null)
                        {
                            try { hostForm.Dispose(); } catch { }
                            hostForm = null;
                        }
                        if (hostForm != null && !hostForm.IsDisposed)
                            ShowWindow(hostForm.Handle, SW_HIDE);
                    }
                    catch { obj = null; }
                }
                if (obj == null && progidType != null)
                {
                    // Fallback sin HostedOcx: instancia IUnknown a solas (OCX sin Thunder incrustada).
                    try { obj = Activator.CreateInstance(progidType); }
                    catch { obj = null; }
                }

                // Here the registry lookup runs for every target, including '!' targets whose
                // explicit DLL was not used above.
                if (obj == null)
                {
                    string dllPathRegAgain = TryFindLatchDllFromRegistry(target);
                    if (!string.IsNullOrEmpty(dllPathRegAgain))
                        TryCreateLatchComObject(dllPathRegAgain, target, false, 160, 120, out hostForm, out obj,
                            out rawPtrLatch, out modLatch);
                }

                if (obj == null)
                {
                    if (hostForm != null)
                    {
                        try { hostForm.Dispose(); } catch { }
                    }
                    Console.WriteLine("ERR\t" + ToB64("No se pudo instanciar: " + target));
                }
                else
                {
                    int oid = nextObjId++;
                    Objects[oid] = obj;
                    ObjectTargets[oid] = target;
                    if (rawPtrLatch != IntPtr.Zero)
                        NativeLatchDispatchPtrs[oid] = rawPtrLatch;
                    if (modLatch != IntPtr.Zero)
                        NativeLatchModules[oid] = modLatch;

                    // A hosted form is recorded so HOST_EMBED can return its handle without
                    // rebuilding the control.
                    if (hostForm != null)
                    {
                        HostedForms[oid] = hostForm;
                        HostedHwnds[oid] = hostForm.Handle;
                    }
                    Console.WriteLine("OK\t" + oid.ToString(CultureInfo.InvariantCulture));
                }
            }
            else if (cmd == "ADVISE" && parts.Length >= 2)
            {
                // ADVISE <id>: Latch objects use the DLL's callback hook when available, and other
                // objects subscribe through connection points. 'OK\t1' means events can arrive.
                // 'OK\t0' means nothing could be hooked, which includes an unknown id.
                int oid = int.Parse(parts[1], CultureInfo.InvariantCulture);
                if (NativeLatchDispatchPtrs.ContainsKey(oid) && HookNativeLatchEvents(oid))
                {
                    Console.WriteLine("OK\t1");
                    FlushReply();
                    return true;
                }
                object obj;
                if (Objects.TryGetValue(oid, out obj) && AdviseEvents(oid, obj))
                    Console.WriteLine("OK\t1");
                else
                    Console.WriteLine("OK\t0");
            }
            else if (cmd == "POLLEVENTS")
            {
                // POLLEVENTS returns queued events first, up to 16 per reply as
                // 'OK\t<n>\t<line64>...'. Another notification is posted whenever more events wait
                // or any message is queued.
                HostNotifyPosted = false;
                if (!PendingEvents.IsEmpty)
                {
                    List<string> drained = new List<string>();
                    string evLine;
                    while (drained.Count < 16 && PendingEvents.TryDequeue(out evLine))
                        drained.Add(ToB64(evLine));
                    if (drained.Count > 0)
                    {
                        Console.WriteLine("OK\t" + drained.Count.ToString(CultureInfo.InvariantCulture)
                            + "\t" + string.Join("\t", drained.ToArray()));
                        FlushReply();
                        MSG drainMsg;
                        if (!PendingEvents.IsEmpty || PeekMessage(out drainMsg, IntPtr.Zero, 0, 0, 0))
                            NotifyHostEventReady();
                        return true;
                    }
                }

                // With nothing queued, up to 256 messages are dispatched with InPollEvents set, so
                // an event raised by one of them is answered inline by the sink. The loop stops as
                // soon as an event clears WaitingPollEvents.
                InPollEvents = true;
                WaitingPollEvents = true;
                try
                {
                    MSG msgLoop;
                    int pollPump = 0;
                    while (WaitingPollEvents && pollPump++ < 256 && PeekMessage(out msgLoop, IntPtr.Zero, 0, 0, 1))
                    {
                        TranslateMessage(ref msgLoop);
                        DispatchMessage(ref msgLoop);
                    }
                }
                finally { InPollEvents = false; }
                if (!WaitingPollEvents)
                {
                    // The sink already wrote OK\t1\t<b64>; do not print an empty line.
                    MSG doneMsg;
                    if (!PendingEvents.IsEmpty || PeekMessage(out doneMsg, IntPtr.Zero, 0, 0, 0))
                        NotifyHostEventReady();
                    return true;
                }
                // Sin evento inmediato: devolver lo que haya en cola.
                List<string> listed = new List<string>();
                // Events queued during the pump, such as native Latch callbacks, which are never
                // answered inline, are returned here. The reply is 'OK\t0' when there are none.
                string queuedLine;
                while (listed.Count < 16 && PendingEvents.TryDequeue(out queuedLine))
                    listed.Add(ToB64(queuedLine));
                if (listed.Count == 0)
                    Console.WriteLine("OK\t0");
                else
                    Console.WriteLine("OK\t" + listed.Count.ToString(CultureInfo.InvariantCulture) + "\t" + string.Join("\t", listed.ToArray()));
                MSG checkMsg;
                if (!PendingEvents.IsEmpty || PeekMessage(out checkMsg, IntPtr.Zero, 0, 0, 0))
                    NotifyHostEventReady();
            }
            else if (cmd == "EVENTDONE")
            {
                // An EVENTDONE that no waiting inline event matches is just acknowledged.
                Console.WriteLine("OK");
            }
            else if (cmd == "GETID" && parts.Length >= 3)
            {
                // GETID <id> <Base64 name>: the id only has to exist. The DISPID comes from the
                // shared name table, so it is valid on every object.
                int oid = int.Parse(parts[1], CultureInfo.InvariantCulture);
                string name = FromB64(parts[2]);
                if (!Objects.ContainsKey(oid))
                    Console.WriteLine("ERR\t" + ToB64("Objeto COM 32-bit invalido"));
                else
                    Console.WriteLine("OK\t" + GetOrCreateDispId(name).ToString(CultureInfo.InvariantCulture));
            }
            else if (cmd == "INVOKE" && parts.Length >= 5)
            {
                // INVOKE <id> <dispid> <flags> <argc> <tokens...>: flags are the IDispatch invoke
                // bits, 1 method, 2 property get, 4 put and 8 put by reference. Missing tokens
                // become null arguments.
                int oid = int.Parse(parts[1], CultureInfo.InvariantCulture);
                int dispId = int.Parse(parts[2], CultureInfo.InvariantCulture);
                int flags = int.Parse(parts[3], CultureInfo.InvariantCulture);
                int argc = int.Parse(parts[4], CultureInfo.InvariantCulture);
                object obj;
                string memberName;
                if (!Objects.TryGetValue(oid, out obj) || !DispIdToName.TryGetValue(dispId, out memberName))
                {
                    Console.WriteLine("ERR\t" + ToB64("Objeto o miembro COM 32-bit invalido"));
                }
                else
                {
                    object[] args = new object[argc];
                    for (int i = 0; i < argc; i++)
                        args[i] = (5 + i) < parts.Length ? DecodeArg(parts[5 + i]) : null;

                    BindingFlags bf = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
                    // Example: flags 2 binds as GetProperty, flags 0 or 3 allow both a method and
                    // a property get, and flags 4 or 8 override the rest and set a property.
                    bool hasSetFlag = (flags & 4) != 0 || (flags & 8) != 0;
                    if (hasSetFlag)
                    {
                        bf |= BindingFlags.SetProperty;
                    }
                    else
                    {
                        if ((flags & 1) != 0) bf |= BindingFlags.InvokeMethod;
                        if ((flags & 2) != 0) bf |= BindingFlags.GetProperty;
                        if ((flags & 3) == 0)
                            bf |= BindingFlags.InvokeMethod | BindingFlags.GetProperty;
                    }

                    // While the count is above zero, events raised by the call are queued rather
                    // than answered inline, because the host is waiting for this reply.
                    InInvokeCount++;
                    object res;
                    try
                    {
                        // Todos los argumentos se pasan ByRef para devolver parametros [In,Out].
                        if (argc > 0 && (bf & BindingFlags.SetProperty) == 0)
                        {
                            ParameterModifier pm = new ParameterModifier(argc);
                            for (int ip = 0; ip < argc; ip++)
                                pm[ip] = true;
                            res = obj.GetType().InvokeMember(
                                memberName,
                                bf,
                                null,
                                obj,
                                args,
                                new ParameterModifier[] { pm },
                                null,
                                null);
                        }
                        else
                        {
                            res = obj.GetType().InvokeMember(
                                memberName,
                                bf,
                                null,
                                obj,
                                args);
                        }
                    }
                    finally { InInvokeCount--; }
                    // Method calls and property sets on a hosted control queue its form for a
                    // refresh at the next idle pass.
                    bool mutates = (bf & (BindingFlags.InvokeMethod | BindingFlags.SetProperty)) != 0;
                    if (mutates && HostedForms.ContainsKey(oid))
                        DirtyHostedOids.Add(oid);
                    StringBuilder outLine = new StringBuilder();
                    // The reply is 'OK\t<result>'. Except for property sets, it is followed by
                    // each argument's value after the call, in the same token format. Example: a
                    // method returning nothing with one ByRef string gives 'OK\tN:\tS:<Base64
                    // text>'.
                    outLine.Append("OK\t").Append(EncodeResult(res));
                    // [In,Out] out params (msg As String ByRef)
                    if (argc > 0 && (bf & BindingFlags.SetProperty) == 0)
                    {
                        for (int j = 0; j < argc; j++)
                            outLine.Append('\t').Append(EncodeResult(args[j]));
                    }
                    Console.WriteLine(outLine.ToString());
                }
            }
            else if (cmd == "RELEASE" && parts.Length >= 2)
            {
                // RELEASE <id>: unadvises, disposes the hosted form (or destroys a recorded window
                // that has no form), and removes the id from every table. It then releases the
                // runtime wrapper and any raw Latch pointer, and replies OK even for an unknown
                // id. Objects returned by this object's calls keep their own ids.
                int oid = int.Parse(parts[1], CultureInfo.InvariantCulture);
                List<EventSub> subs;
                if (EventSubs.TryGetValue(oid, out subs))
                {
                    foreach (EventSub es in subs)
                    {
                        try { es.Cp.Unadvise(es.Cookie); } catch { }
                    }
                    EventSubs.Remove(oid);
                }
                Form obHost;
                if (HostedForms.TryGetValue(oid, out obHost))
                {
                    HostedForms.Remove(oid);
                    HostedHwnds.Remove(oid);
                    if (obHost != null && !obHost.IsDisposed)
                    {
                        try { obHost.Dispose(); } catch { }
                    }
                }
                else
                {
                    IntPtr hostedHwnd;
                    if (HostedHwnds.TryGetValue(oid, out hostedHwnd))
                    {
                        HostedHwnds.Remove(oid);
                        if (hostedHwnd != IntPtr.Zero)
                        {
                            try { DestroyWindow(hostedHwnd); } catch { }
                        }
                    }
                }
                ObjectTargets.Remove(oid);
                ObjectStates.Remove(oid);
                object ob;
                if (Objects.TryGetValue(oid, out ob))
                {
                    Objects.Remove(oid);
                    try
                    {
                        if (ob != null && Marshal.IsComObject(ob))
                            Marshal.ReleaseComObject(ob);
                    }
                    catch { }
                }
                // The raw reference from a Latch DLL is released. Its module stays loaded, as
                // objects that the control handed out may still run its code.
                IntPtr rawRel;
                if (NativeLatchDispatchPtrs.TryGetValue(oid, out rawRel))
                {
                    NativeLatchDispatchPtrs.Remove(oid);
                    Marshal.Release(rawRel);
                }
                NativeLatchModules.Remove(oid);
                Console.WriteLine("OK");
            }
            else if (cmd == "CREATE_HOSTED" && parts.Length >= 7)
            {
                // CREATE_HOSTED <Base64 target> with width and height in fields 5 and 6, each at
                // least 16, and optional state in field 7. A Latch DLL with a control window is
                // tried first, and an AxHost form built from the CLSID otherwise. Replies
                // 'OK\t<id>\t<window handle>'.
                string progId = FromB64(parts[1]);
                int w = Math.Max(16, int.Parse(parts[5], CultureInfo.InvariantCulture));
                int h = Math.Max(16, int.Parse(parts[6], CultureInfo.InvariantCulture));
                string stateArg = parts.Length >= 8 ? parts[7] : "";
                object obj = null;
                Form hostForm = null;
                IntPtr rawPtrHosted = IntPtr.Zero, modHosted = IntPtr.Zero;

                {
                    string hostedTarget = progId;
                    int bangHosted = progId.IndexOf('!');
                    if (bangHosted > 0)
                    {
                        string dllPathHosted = progId.Substring(0, bangHosted).Trim();
                        hostedTarget = progId.Substring(bangHosted + 1).Trim();
                        try { dllPathHosted = Path.GetFullPath(dllPathHosted); } catch { }
                        if (IsPe32Bit(dllPathHosted))
                            TryCreateLatchComObject(dllPathHosted, hostedTarget, true, w, h, out hostForm, out obj,
                                out rawPtrHosted, out modHosted);
                    }
                    if (obj == null)
                    {
                        string dllPathHosted = TryFindLatchDllFromRegistry(progId);
                        if (!string.IsNullOrEmpty(dllPathHosted))
                            TryCreateLatchComObject(dllPathHosted, hostedTarget, true, w, h, out hostForm, out obj,
                                out rawPtrHosted, out modHosted);
                    }
                    // A Latch object without a window, when the LatchCreateControlWindow export is
                    // missing, is released and replaced by the AxHost instance.
                    if (obj == null || hostForm == null)
                    {
                        if (rawPtrHosted != IntPtr.Zero)
                        {
                            try { if (Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj); } catch { }
                            Marshal.Release(rawPtrHosted);
                            obj = null;
                            rawPtrHosted = IntPtr.Zero;
                            modHosted = IntPtr.Zero;
                        }
                        Guid clsid = Guid.Empty;
                        if (!Guid.TryParse(progId, out clsid))
                        {
                            Type pt = Type.GetTypeFromProgID(progId, false);
                            if (pt != null) clsid = pt.GUID;
                        }
                        if (clsid != Guid.Empty)
                            hostForm = CreateHostedAxForm(clsid, w, h, out obj);
                    }
                }

                IntPtr hHosted = hostForm != null ? hostForm.Handle : IntPtr.Zero;
                if (obj == null || hHosted == IntPtr.Zero)
                {
                    if (hostForm != null)
                    {
                        try { hostForm.Dispose(); } catch { }
                    }
                    Console.WriteLine("ERR\t" + ToB64("No se obtuvo instancia ActiveX 32-bit en AxHost para " + progId));
                }
                else
                {
                    // State (Base64 or '@file') is loaded before the id is published and kept in
                    // ObjectStates for a later HOST_EMBED rebuild. The id is marked dirty so the
                    // idle loop refreshes it.
                    int oid = nextObjId++;
                    if (!string.IsNullOrEmpty(stateArg))
                    {
                        byte[] state = DecodeStateArg(stateArg);
                        if (state != null && state.Length > 0)
                        {
                            ObjectStates[oid] = state;
                            LoadPersistStateBytes(obj, state);
                        }
                    }
                    Objects[oid] = obj;
                    HostedHwnds[oid] = hHosted;
                    HostedForms[oid] = hostForm;
                    ObjectTargets[oid] = progId;
                    if (rawPtrHosted != IntPtr.Zero)
                        NativeLatchDispatchPtrs[oid] = rawPtrHosted;
                    if (modHosted != IntPtr.Zero)
                        NativeLatchModules[oid] = modHosted;
                    DirtyHostedOids.Add(oid);
                    Console.WriteLine("OK\t" + oid.ToString(CultureInfo.InvariantCulture) + "\t"
                        + hHosted.ToInt64().ToString(CultureInfo.InvariantCulture));
                }
            }
            else if (cmd == "LOADSTATE" && parts.Length >= 3)
            {
                // LOADSTATE <id> <state>: the decoded state is remembered even for an unknown id,
                // and it is loaded and refreshed when the object exists. Always replies OK.
                int oid = int.Parse(parts[1], CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(parts[2]))
                {
                    try
                    {
                        byte[] sd = DecodeStateArg(parts[2]);
                        if (sd != null && sd.Length > 0)
                        {
                            ObjectStates[oid] = sd;
                            object stateObj;
                            if (Objects.TryGetValue(oid, out stateObj) && stateObj != null)
                            {
                                LoadPersistStateBytes(stateObj, sd);
                                DirtyHostedOids.Add(oid);
                            }
                        }
                    }
                    catch { }
                }
                Console.WriteLine("OK");
            }
            else if (cmd == "FLUSH_UI")
            {
                // FLUSH_UI refreshes pending hosted forms and dispatches up to 64 messages before
                // answering, so queued repaints run before the reply.
                FlushDirtyVisuals();
                PumpWin32Messages();
                Console.WriteLine("OK");
            }
            else if (cmd == "PREVIEW" && parts.Length >= 8)
            {
                // PREVIEW takes the target, width, height, BMP path, key-value file, state
                // signature and state file, with text fields in Base64 and sizes at least 16. It
                // renders with the cached preview control and replies 'OK\t1' when the BMP was
                // written.
                string target = FromB64(parts[1]);
                int reqW = Math.Max(16, int.Parse(parts[2], CultureInfo.InvariantCulture));
                int reqH = Math.Max(16, int.Parse(parts[3], CultureInfo.InvariantCulture));
                string outBmp = FromB64(parts[4]);
                string kvFile = FromB64(parts[5]);
                string stateSig = FromB64(parts[6]);
                string stateFile = FromB64(parts[7]);
                bool ok = HandleWarmPreview(target, reqW, reqH, outBmp, kvFile, stateSig, stateFile);
                Console.WriteLine(ok ? "OK\t1" : "OK\t0");
            }
            else if (cmd == "HOST_EMBED" && parts.Length >= 7)
            {
                // HOST_EMBED <id> with width and height in fields 5 and 6 and optional Base64
                // state in field 7 returns a window handle for the object. It reuses a hosted form
                // (resized, with state loaded) when one exists. Otherwise it creates a control
                // window for a Latch object, or rebuilds the object in a new AxHost under the same
                // id.
                int oid = int.Parse(parts[1], CultureInfo.InvariantCulture);
                int w = Math.Max(16, int.Parse(parts[5], CultureInfo.InvariantCulture));
                int h = Math.Max(16, int.Parse(parts[6], CultureInfo.InvariantCulture));
                string stateB64 = parts.Length >= 8 ? parts[7] : "";
                object obj;
                if (!Objects.TryGetValue(oid, out obj) || obj == null)
                {
                    Console.WriteLine("ERR\t" + ToB64("Objeto 32-bit no encontrado"));
                }
                else
                {
                    Form hForm;
                    IntPtr hHwnd;
                    if (HostedForms.TryGetValue(oid, out hForm) && hForm != null && !hForm.IsDisposed &&
                        HostedHwnds.TryGetValue(oid, out hHwnd) && hHwnd != IntPtr.Zero)
                    {
                        hForm.ClientSize = new Size(w, h);
                        if (!string.IsNullOrEmpty(stateB64))
                        {
                            try { LoadPersistStateBytes(obj, Convert.FromBase64String(stateB64)); }
                            catch { }
                        }
                        RefreshControlVisual(obj, oid);
                        Console.WriteLine("OK\t" + hHwnd.ToInt64().ToString(CultureInfo.InvariantCulture));
                        FlushReply();
                        return true;
                    }
                    string progId = "";
                    ObjectTargets.TryGetValue(oid, out progId);
                    // DLL nativa Latch (sin AxHost): crear la ventana del control en un Form nuevo.
                    {
                        IntPtr hDisp, hMod;
                        if (NativeLatchDispatchPtrs.TryGetValue(oid, out hDisp) &&
                            NativeLatchModules.TryGetValue(oid, out hMod) &&
                            hDisp != IntPtr.Zero && hMod != IntPtr.Zero)
                        {
                            IntPtr pWin = GetProcAddress(hMod, "LatchCreateControlWindow");
                            if (pWin != IntPtr.Zero)
                            {
                                {
                                    Form formHost = new Form();
                                    formHost.FormBorderStyle = FormBorderStyle.None;
                                    formHost.ShowInTaskbar = false;
                                    formHost.StartPosition = FormStartPosition.Manual;
                                    formHost.Location = new Point(-32000, -32000);
                                    formHost.BackColor = Color.FromArgb(212, 208, 200);
                                    formHost.ClientSize = new Size(w, h);
                                    formHost.CreateControl();
                                    var embedWin = (LatchCreateControlWindowDelegate)Marshal.GetDelegateForFunctionPointer(
                                        pWin, typeof(LatchCreateControlWindowDelegate));
                                    IntPtr hUc = embedWin(hDisp, formHost.Handle, 0, 0, w, h);
                                    if (hUc != IntPtr.Zero)
                                    {
                                        formHost.Resize += delegate (object s, EventArgs re)
                                        {
                                            MoveWindow(hUc, 0, 0, Math.Max(1, formHost.ClientSize.Width),
                                                Math.Max(1, formHost.ClientSize.Height), true);
                                        };
                                    }
                                    Application.DoEvents();
                                    HostedHwnds[oid] = formHost.Handle;
                                    HostedForms[oid] = formHost;
                                    RefreshControlVisual(obj, oid);
                                    Console.WriteLine("OK\t" + formHost.Handle.ToInt64().ToString(CultureInfo.InvariantCulture));
                                    FlushReply();
                                    return true;
                                }
                            }
                        }
                    }
                    // Rebuild path: the CLSID comes from the stored target, or else from
                    // IPersistStreamInit.GetClassID of the current object.
                    Guid clsUid = Guid.Empty;
                    if (!string.IsNullOrEmpty(progId) && !Guid.TryParse(progId, out clsUid))
                    {
                        Type pt = Type.GetTypeFromProgID(progId, false);
                        if (pt != null) clsUid = pt.GUID;
                    }
                    if (clsUid == Guid.Empty)
                    {
                        IPersistStreamInit psi = obj as IPersistStreamInit;
                        Guid g;
                        if (psi != null && psi.GetClassID(out g) == 0)
                            clsUid = g;
                    }
                    // Without explicit state, the current object's state is captured before it is
                    // replaced, and the last stored state is used if it yields none.
                    byte[] saved = null;
                    if (string.IsNullOrEmpty(stateB64))
                    {
                        saved = SavePersistStateBytes(obj);
                        if (saved == null || saved.Length == 0)
                            ObjectStates.TryGetValue(oid, out saved);
                    }
                    if (clsUid == Guid.Empty)
                    {
                        Console.WriteLine("ERR\t" + ToB64("No se pudo determinar CLSID para HOST_EMBED"));
                    }
                    else
                    {
                        // Subscriptions are removed from the old object here, and after a
                        // successful rebuild they are made again on the new one.
                        bool wasAdvised = false;
                        List<EventSub> oldSubsList;
                        if (EventSubs.TryGetValue(oid, out oldSubsList))
                        {
                            wasAdvised = true;
                            foreach (EventSub es in oldSubsList)
                            {
                                try { es.Cp.Unadvise(es.Cookie); } catch { }
                            }
                            EventSubs.Remove(oid);
                        }
                        object newObj;
                        Form newForm = CreateHostedAxForm(clsUid, w, h, out newObj);
                        IntPtr newHwnd = newForm != null ? newForm.Handle : IntPtr.Zero;
                        if (newObj == null || newHwnd == IntPtr.Zero)
                        {
                            if (newForm != null)
                            {
                                try { newForm.Dispose(); } catch { }
                            }
                            Console.WriteLine("ERR\t" + ToB64("No se pudo alojar visualmente " + progId));
                        }
                        else
                        {
                            byte[] stateFromMap;
                            if (!string.IsNullOrEmpty(stateB64))
                            {
                                try { LoadPersistStateBytes(newObj, Convert.FromBase64String(stateB64)); }
                                catch { }
                            }
                            else if (ObjectStates.TryGetValue(oid, out stateFromMap) &&
                                     stateFromMap != null && stateFromMap.Length > 0)
                            {
                                // Stored state is loaded first and the old object's current state
                                // on top of it, so changes made after the state was stored are
                                // kept. The reference check avoids loading the same bytes twice
                                // when saved came from ObjectStates.
                                LoadPersistStateBytes(newObj, stateFromMap);
                                if (saved != null && saved.Length > 0 && !object.ReferenceEquals(saved, stateFromMap))
                                    LoadPersistStateBytes(newObj, saved);
                            }
                            else if (saved != null && saved.Length > 0)
                                LoadPersistStateBytes(newObj, saved);

                            // The id now points to the new object and window. The old object is
                            // released last, once the new one is in place.
                            Objects[oid] = newObj;
                            HostedHwnds[oid] = newHwnd;
                            HostedForms[oid] = newForm;
                            if (wasAdvised)
                                AdviseEvents(oid, newObj);
                            RefreshControlVisual(newObj, oid);
                            try
                            {
                                if (Marshal.IsComObject(obj))
                                    Marshal.ReleaseComObject(obj);
                            }
                            catch { }
                            Console.WriteLine("OK\t" + newHwnd.ToInt64().ToString(CultureInfo.InvariantCulture));
                        }
                    }
                }
            }
            else
                Console.WriteLine("ERR\t" + ToB64("Comando desconocido"));
        }
        catch (System.Reflection.TargetInvocationException tie)
        {
            Exception inner = tie.InnerException ?? tie;
            Console.WriteLine("ERR\t" + ToB64(inner.Message));
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERR\t" + ToB64(ex.Message));
        }
        FlushReply();
        return true;
    }

    /// <summary>
    /// Sets stdin and stdout to UTF-8 without a byte-order mark, then picks a mode from args[0].
    /// Without a mode it runs the command loop until QUIT or end of input.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            Stream sin = Console.OpenStandardInput();
            if (sin != null && sin != Stream.Null)
                Console.SetIn(new StreamReader(sin, new UTF8Encoding(false)));
        }
        catch { }

        try
        {
            Stream sout = Console.OpenStandardOutput();
            if (sout != null && sout != Stream.Null)
            {
                StreamWriter sw = new StreamWriter(sout, new UTF8Encoding(false)) { AutoFlush = true };
                Console.SetOut(sw);
                // Error output shares the stdout writer, so anything written to stderr lands in
                // the reply stream.
                Console.SetError(sw);
            }
        }
        catch { }

        // Modo de inspección: LatchComBridge32.exe --inspect-latch "path\to\dll"
        if (args != null && args.Length >= 2 && (args[0] == "--inspect-latch" || args[0] == "--register-latch" || args[0] == "--unregister-latch"))
            return RunLatchMetaMode(args[0], args[1]);

        // Modo páginas de propiedades: LatchComBridge32.exe --proppages <clsid_b64> <caption_b64> [kv_b64]
        if (args != null && args.Length >= 1 && args[0] == "--proppages")
            return RunPropertyPagesMode(args);

        if (args != null && args.Length >= 1 && args[0] == "--design-preview")
        {
            return RunDesignPreviewMode(args);
        }

        // --events <cmdEvt> <respEvt>: eventos con nombre que el agente y el puente usan para
        // despertarse mutuamente y reducir el polling del POLLEVENTS.
        if (args != null && args.Length >= 3 && args[0] == "--events")
        {
            // Named events from --events replace the default wake event, and a name that cannot be
            // opened keeps the default.
            try { CmdWakeEvent = System.Threading.EventWaitHandle.OpenExisting(args[1]); } catch { }
            try { RespWakeEvent = System.Threading.EventWaitHandle.OpenExisting(args[2]); } catch { }
        }

        // Reader thread: it only queues non-empty lines and signals the main thread, and all
        // commands run on the STA main thread. End of input sets StdinClosed and wakes the loop
        // one last time.
        new Thread(delegate ()
        {
            try
            {
                string inputLine;
                while ((inputLine = Console.ReadLine()) != null)
                {
                    if (inputLine.Length == 0) continue;
                    IncomingCmds.Enqueue(inputLine);
                    try { CmdWakeEvent.Set(); } catch { }
                }
            }
            catch { }
            StdinClosed = true;
            try { CmdWakeEvent.Set(); } catch { }
        })
        { IsBackground = true }.Start();

        // Taken after --events, so the wait uses the named event when one was opened.
        IntPtr[] waitHandles = new[] { CmdWakeEvent.SafeWaitHandle.DangerousGetHandle() };
        bool quit = false;
        while (true)
        {
            string incoming;
            bool sawCommands = false;
            // Runs every queued command before idling. QUIT stops at once, and later lines are not
            // handled.
            while (IncomingCmds.TryDequeue(out incoming))
            {
                sawCommands = true;
                if (!HandleCommand(incoming))
                {
                    quit = true;
                    break;
                }
            }
            if (quit)
                break;
            if (sawCommands && !s_trimmedStartupWs)
                TrimStartupWorkingSetOnce();
            // Commands that arrived in the meantime are handled before any repaint or message
            // pumping.
            if (sawCommands && !IncomingCmds.IsEmpty)
                continue;

            if (DirtyHostedOids.Count > 0)
                FlushDirtyVisuals();

            // With event subscriptions, posted messages stay queued: only sent messages and paints
            // run here. A queued event or waiting message triggers a host notification, and the
            // message is then dispatched under POLLEVENTS, where its event can be answered inline.
            // Without subscriptions, hosted windows get the bounded full pump.
            if (EventSubs.Count > 0)
            {
                // Con eventos suscritos solo se despachan mensajes enviados y WM_PAINT.
                PumpPaintAndSentMessagesOnly();
                MSG idleMsg;
                if (!PendingEvents.IsEmpty || PeekMessage(out idleMsg, IntPtr.Zero, 0, 0, 0))
                    NotifyHostEventReady();
            }
            else if (HostedHwnds.Count > 0)
            {
                PumpWin32Messages();
            }

            if (StdinClosed)
                break;

            // Idle wait: 2 ms on the command event alone while a notification is outstanding.
            // Otherwise it waits up to 15 ms, until a command arrives or any input message is
            // queued.
            if (IncomingCmds.IsEmpty)
            {
                if (HostNotifyPosted)
                    CmdWakeEvent.WaitOne(2);
                else
                    MsgWaitForMultipleObjects(1, waitHandles, false, 15, QS_ALLINPUT);
            }
        }
        // Limpiar Forms embebidos antes de salir
        try { if (s_pvForm != null && !s_pvForm.IsDisposed) s_pvForm.Dispose(); } catch { }
        // Forms are disposed before Environment.Exit, and COM objects and Latch modules are left
        // to process exit.
        foreach (var kvf in HostedForms)
        {
            try { if (kvf.Value != null && !kvf.Value.IsDisposed) kvf.Value.Dispose(); } catch { }
        }
        Environment.Exit(0);
        return 0;
    }
}
