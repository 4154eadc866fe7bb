// Stand-in for a control compiled to a Latch DLL, so that the bridge has an object to serve on
// Linux under Mono. Not a real control: the native exports in latchcontrol.c load this assembly
// and call Exports; the control keeps a caption and a number, shows them in a window, and fires
// events when they change, through the Latch event hook or its connection point.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LatchStub
{
    /// <summary>The control's events, fired to the connection point's sinks by DISPID.</summary>
    [ComVisible(true), Guid("6345adaa-02ce-4c7a-801b-14f88ca67bdc"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ILatchStubEvents
    {
        [DispId(1)]
        void Changed(string property, object value);

        [DispId(2)]
        void BeforeCommit(ref string text);
    }

    [ComVisible(true), Guid("cb578345-1d90-4bd1-b0b3-3c1a9c86f142"), ProgId("LatchStub.Control")]
    [ComSourceInterfaces(typeof(ILatchStubEvents))]
    public class LatchStubControl : IConnectionPointContainer
    {
        private delegate void TimerProc(IntPtr hwnd, uint message, IntPtr idEvent, uint time);

        [DllImport("user32.dll")]
        private static extern IntPtr SetTimer(IntPtr hWnd, IntPtr nIDEvent, uint uElapse, TimerProc lpTimerFunc);

        [DllImport("user32.dll")]
        private static extern bool KillTimer(IntPtr hWnd, IntPtr uIDEvent);

        private static readonly Guid IDispatchIid = new Guid("00020400-0000-0000-C000-000000000046");

        private string caption = "";
        private double value;
        private readonly Queue<string> commits = new Queue<string>();
        private readonly TimerProc commitTimerProc;
        private readonly EventPoint eventPoint;

        internal Label Window;
        internal Delegate Hook;
        internal IntPtr HookContext;

        public LatchStubControl()
        {
            commitTimerProc = OnCommitTimer;
            eventPoint = new EventPoint(this);
            Redraw = true;
            Display = ShownText();
        }

        public string Caption
        {
            get { return caption; }
            set
            {
                caption = value ?? "";
                Fire("Changed", "Caption", caption);
            }
        }

        public double Value
        {
            get { return value; }
            set
            {
                this.value = value;
                Fire("Changed", "Value", value);
            }
        }

        /// <summary>While false, Refresh leaves the window as it is.</summary>
        public bool Redraw { get; set; }

        /// <summary>The text the window shows, brought up to date by Refresh.</summary>
        public string Display { get; private set; }

        /// <summary>Appends the caption to text and returns the new length.</summary>
        public int Append(ref string text)
        {
            text = (text ?? "") + caption;
            return text.Length;
        }

        public double Divide(double divisor)
        {
            if (divisor == 0)
                throw new ArgumentException("Cannot divide " + value.ToString(CultureInfo.InvariantCulture) + " by zero");
            Value = value / divisor;
            return value;
        }

        /// <summary>
        /// Queues text for the caption. The control fires BeforeCommit for it from its message loop,
        /// and takes as caption the text that the handler leaves in the ByRef argument.
        /// </summary>
        public void Commit(string text)
        {
            commits.Enqueue(text ?? "");
            SetTimer(IntPtr.Zero, IntPtr.Zero, 10, commitTimerProc);
        }

        public void Refresh()
        {
            if (!Redraw)
                return;
            Display = ShownText();
            if (Window != null)
                Window.Text = Display;
        }

        private string ShownText()
        {
            return caption + " " + value.ToString(CultureInfo.InvariantCulture);
        }

        private void OnCommitTimer(IntPtr hwnd, uint message, IntPtr idEvent, uint time)
        {
            KillTimer(hwnd, idEvent);
            if (commits.Count == 0)
                return;
            object[] args = { commits.Dequeue() };
            Fire("BeforeCommit", args);
            Caption = (string)args[0];
        }

        /// <summary>
        /// Fires the ILatchStubEvents member of that name to the Latch event hook, when one is
        /// set, and to each sink of the connection point. Its ByRef arguments come back in args
        /// from a sink.
        /// </summary>
        private void Fire(string name, params object[] args)
        {
            if (Hook != null)
                FireToHook(name, args);
            MethodInfo ev = typeof(ILatchStubEvents).GetMethod(name);
            int dispId = ev.GetCustomAttribute<DispIdAttribute>().Value;
            bool[] byRef = ev.GetParameters().Select(p => p.ParameterType.IsByRef).ToArray();
            foreach (object sink in eventPoint.Sinks.Values.ToArray())
                FireToSink(sink, dispId, args, byRef);
        }

        /// <summary>Entries of 16 bytes: a type tag at 0 and the value at 8.</summary>
        private void FireToHook(string name, object[] args)
        {
            var texts = new List<IntPtr>();
            IntPtr argv = Marshal.AllocHGlobal(16 * Math.Max(1, args.Length));
            try
            {
                IntPtr pName = Utf8(name, texts);
                for (int i = 0; i < args.Length; i++)
                {
                    IntPtr entry = IntPtr.Add(argv, i * 16);
                    object a = args[i];
                    if (a is double)
                    {
                        Marshal.WriteInt32(entry, 0, 2);
                        Marshal.WriteInt64(entry, 8, BitConverter.DoubleToInt64Bits((double)a));
                    }
                    else if (a is bool)
                    {
                        Marshal.WriteInt32(entry, 0, 4);
                        Marshal.WriteByte(entry, 8, (byte)((bool)a ? 1 : 0));
                    }
                    else if (a is int || a is long)
                    {
                        Marshal.WriteInt32(entry, 0, 1);
                        Marshal.WriteInt64(entry, 8, Convert.ToInt64(a, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        Marshal.WriteInt32(entry, 0, 3);
                        Marshal.WriteIntPtr(entry, 8, Utf8(Convert.ToString(a, CultureInfo.InvariantCulture), texts));
                    }
                }
                Hook.DynamicInvoke(HookContext, pName, args.Length, argv);
            }
            finally
            {
                foreach (IntPtr t in texts)
                    Marshal.FreeHGlobal(t);
                Marshal.FreeHGlobal(argv);
            }
        }

        private static IntPtr Utf8(string s, List<IntPtr> owned)
        {
            IntPtr p = Utf8(s);
            owned.Add(p);
            return p;
        }

        /// <summary>The text as NUL-terminated UTF-8 in a new HGlobal block.</summary>
        internal static IntPtr Utf8(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s ?? "");
            IntPtr p = Marshal.AllocHGlobal(b.Length + 1);
            Marshal.Copy(b, 0, p, b.Length);
            Marshal.WriteByte(p, b.Length, 0);
            return p;
        }

        /// <summary>
        /// Calls the sink's Invoke through its interface whose IID is IDispatch's. The DISPPARAMS
        /// holds VARIANTs with a 16-byte stride, last argument first. A ByRef argument, text here,
        /// is a VT_BYREF|VT_BSTR whose pointer at offset 8 names a BSTR slot, read back into args
        /// after the call.
        /// </summary>
        private static void FireToSink(object sink, int dispId, object[] args, bool[] byRef)
        {
            Type dispType = sink.GetType().GetInterfaces().FirstOrDefault(t => t.GUID == IDispatchIid);
            if (dispType == null)
                return;
            int n = args.Length;
            // Mono writes a whole VARIANT of its own size (24 bytes here), so the slots are filled
            // from the first up and the block has room past the last one.
            IntPtr rgvarg = Marshal.AllocHGlobal(16 * n + 16);
            for (int k = 0; k < 16 * n + 16; k += 8)
                Marshal.WriteInt64(rgvarg, k, 0);
            IntPtr byRefSlots = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, n));
            try
            {
                for (int slot = 0; slot < n; slot++)
                {
                    int i = n - 1 - slot;
                    IntPtr v = IntPtr.Add(rgvarg, slot * 16);
                    if (byRef[i])
                    {
                        IntPtr byRefSlot = IntPtr.Add(byRefSlots, i * IntPtr.Size);
                        Marshal.WriteIntPtr(byRefSlot, Marshal.StringToBSTR((string)args[i]));
                        Marshal.WriteInt64(v, 0, 0);
                        Marshal.WriteInt16(v, 0, 0x4008);
                        Marshal.WriteIntPtr(v, 8, byRefSlot);
                    }
                    else
                    {
                        Marshal.GetNativeVariantForObject(args[i], v);
                    }
                }
                var dp = new System.Runtime.InteropServices.ComTypes.DISPPARAMS { rgvarg = rgvarg, cArgs = n };
                Guid riid = Guid.Empty;
                object[] invokeArgs = { dispId, riid, 0u, (ushort)1, dp, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero };
                dispType.GetMethod("Invoke").Invoke(sink, invokeArgs);
                for (int i = 0; i < n; i++)
                {
                    if (byRef[i])
                        args[i] = Marshal.PtrToStringBSTR(Marshal.ReadIntPtr(byRefSlots, i * IntPtr.Size));
                }
            }
            finally
            {
                for (int slot = 0; slot < n; slot++)
                {
                    IntPtr v = IntPtr.Add(rgvarg, slot * 16);
                    if (Marshal.ReadInt16(v) == 8)
                        Marshal.FreeBSTR(Marshal.ReadIntPtr(v, 8));
                    else if (Marshal.ReadInt16(v) == 0x4008)
                        Marshal.FreeBSTR(Marshal.ReadIntPtr(Marshal.ReadIntPtr(v, 8)));
                }
                Marshal.FreeHGlobal(byRefSlots);
                Marshal.FreeHGlobal(rgvarg);
            }
        }

        void IConnectionPointContainer.EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            ppEnum = new PointEnum(eventPoint);
        }

        void IConnectionPointContainer.FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(ILatchStubEvents).GUID)
                throw new COMException("No such connection point", unchecked((int)0x80040200));
            ppCP = eventPoint;
        }

        /// <summary>The one connection point, for ILatchStubEvents; cookies count up from 1.</summary>
        private class EventPoint : IConnectionPoint
        {
            public readonly Dictionary<int, object> Sinks = new Dictionary<int, object>();
            private readonly LatchStubControl owner;
            private int nextCookie = 1;

            public EventPoint(LatchStubControl control)
            {
                owner = control;
            }

            public void GetConnectionInterface(out Guid pIID)
            {
                pIID = typeof(ILatchStubEvents).GUID;
            }

            public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
            {
                ppCPC = owner;
            }

            public void Advise(object pUnkSink, out int pdwCookie)
            {
                pdwCookie = nextCookie++;
                Sinks[pdwCookie] = pUnkSink;
            }

            public void Unadvise(int dwCookie)
            {
                if (!Sinks.Remove(dwCookie))
                    throw new COMException("Not connected", unchecked((int)0x80040200));
            }

            public void EnumConnections(out IEnumConnections ppEnum)
            {
                throw new NotImplementedException();
            }
        }

        private class PointEnum : IEnumConnectionPoints
        {
            private readonly IConnectionPoint point;
            private int position;

            public PointEnum(IConnectionPoint onlyPoint)
            {
                point = onlyPoint;
            }

            public int Next(int celt, IConnectionPoint[] rgelt, IntPtr pceltFetched)
            {
                int fetched = 0;
                while (fetched < celt && position < 1)
                {
                    rgelt[fetched++] = point;
                    position++;
                }
                if (pceltFetched != IntPtr.Zero)
                    Marshal.WriteInt32(pceltFetched, fetched);
                return fetched == celt ? 0 : 1;
            }

            public int Skip(int celt)
            {
                position += celt;
                return position <= 1 ? 0 : 1;
            }

            public void Reset()
            {
                position = 0;
            }

            public void Clone(out IEnumConnectionPoints ppenum)
            {
                ppenum = new PointEnum(point) { position = position };
            }
        }
    }

    /// <summary>What latchcontrol.c calls, one method for each native export.</summary>
    public static class Exports
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void EventCallback(IntPtr ctx, IntPtr eventName, int argc, IntPtr argv);

        private static IntPtr typeLibJson;

        /// <summary>The classes of this assembly that carry a ProgID.</summary>
        private static IEnumerable<Type> Classes()
        {
            return typeof(Exports).Assembly.GetTypes().Where(t => t.GetCustomAttribute<ProgIdAttribute>() != null);
        }

        private static string ProgIdOf(Type t)
        {
            return t.GetCustomAttribute<ProgIdAttribute>().Value;
        }

        /// <summary>The braced, upper-case CLSID text that the registry keys carry.</summary>
        private static string ClsidOf(Type t)
        {
            return t.GUID.ToString("B").ToUpperInvariant();
        }

        public static IntPtr CreateInstance(string progId)
        {
            Type t = Classes().FirstOrDefault(c => string.Equals(ProgIdOf(c), progId, StringComparison.OrdinalIgnoreCase));
            return t == null ? IntPtr.Zero : Marshal.GetIUnknownForObject(Activator.CreateInstance(t));
        }

        /// <summary>
        /// A label child of the form whose handle is hParent, showing the control's state, placed
        /// as asked and anchored on all sides, so it follows the form's size.
        /// </summary>
        public static IntPtr CreateControlWindow(IntPtr pDisp, IntPtr hParent, int left, int top, int width, int height)
        {
            var control = Marshal.GetObjectForIUnknown(pDisp) as LatchStubControl;
            Control parent = Control.FromHandle(hParent);
            if (control == null || parent == null)
                return IntPtr.Zero;
            control.Window = new Label
            {
                Bounds = new System.Drawing.Rectangle(left, top, width, height),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Text = control.Display
            };
            parent.Controls.Add(control.Window);
            return control.Window.Handle;
        }

        public static void SetEventCallback(IntPtr pDisp, IntPtr callback, IntPtr ctx)
        {
            var control = Marshal.GetObjectForIUnknown(pDisp) as LatchStubControl;
            if (control == null)
                return;
            // Mono hands back the caller's own delegate for a pointer it made from one, whatever
            // the type asked for, so the hook is kept as a Delegate and called dynamically.
            control.Hook = callback == IntPtr.Zero ? null
                : Marshal.GetDelegateForFunctionPointer(callback, typeof(EventCallback));
            control.HookContext = ctx;
        }

        /// <summary>
        /// UTF-8 JSON of each class: ProgID, CLSID, and the names of its properties, methods and
        /// events, read from its members. Made once and kept for the life of the process.
        /// </summary>
        public static IntPtr GetTypeLibJson()
        {
            if (typeLibJson != IntPtr.Zero)
                return typeLibJson;
            var json = new StringBuilder("{\"classes\":[");
            bool firstClass = true;
            foreach (Type t in Classes())
            {
                BindingFlags own = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                var events = t.GetCustomAttribute<ComSourceInterfacesAttribute>().Value.Split('\0')
                    .Where(s => s.Length > 0).SelectMany(s => t.Assembly.GetType(s).GetMethods());
                json.Append(firstClass ? "" : ",")
                    .Append("{\"progId\":").Append(Quote(ProgIdOf(t)))
                    .Append(",\"clsid\":").Append(Quote(ClsidOf(t)))
                    .Append(",\"properties\":").Append(Names(t.GetProperties(own).Select(p => p.Name)))
                    .Append(",\"methods\":").Append(Names(t.GetMethods(own).Where(m => !m.IsSpecialName).Select(m => m.Name)))
                    .Append(",\"events\":").Append(Names(events.Select(m => m.Name)))
                    .Append('}');
                firstClass = false;
            }
            json.Append("]}");
            typeLibJson = LatchStubControl.Utf8(json.ToString());
            return typeLibJson;
        }

        private static string Names(IEnumerable<string> names)
        {
            return "[" + string.Join(",", names.Distinct().Select(Quote)) + "]";
        }

        private static string Quote(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Writes ProgID\CLSID and CLSID\{...}\InprocServer32 = dllPath under the current user's
        /// Software\Classes for each class. Answers S_OK or the failure's HRESULT.
        /// </summary>
        public static int RegisterServer(string dllPath)
        {
            try
            {
                foreach (Type t in Classes())
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + ProgIdOf(t) + "\\CLSID"))
                        k.SetValue("", ClsidOf(t));
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Classes\\CLSID\\" + ClsidOf(t) + "\\InprocServer32"))
                        k.SetValue("", dllPath);
                }
                return 0;
            }
            catch (Exception ex)
            {
                return Marshal.GetHRForException(ex);
            }
        }

        /// <summary>Removes the keys that RegisterServer writes.</summary>
        public static int UnregisterServer()
        {
            try
            {
                foreach (Type t in Classes())
                {
                    Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\" + ProgIdOf(t), false);
                    Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\CLSID\\" + ClsidOf(t), false);
                }
                return 0;
            }
            catch (Exception ex)
            {
                return Marshal.GetHRForException(ex);
            }
        }
    }
}
