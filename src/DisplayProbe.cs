/*
 * Lists the active display paths from the Windows display configuration API and prints them as one
 * JSON object on standard output. Main sizes and fills the path and mode arrays, then joins each
 * path's source and target names with its source mode's position and size. Optional arguments add
 * the device name of the monitor holding a window and of monitors at named points.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

class DisplayProbe {
  struct Luid {
    public uint low;
    public int high;
    public override string ToString() => high + ":" + low;
  }
  struct Rational {
    public uint n, d;
  }
  struct Point {
    public int x, y;
  }
  struct Rect {
    public int left, top, right, bottom;
  }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  struct Monitor {
    public uint size;
    public Rect monitor, work;
    public uint flags;
    [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]
    public string device;
  }
  struct Header {
    public uint type, size;
    public Luid adapter;
    public uint id;
  }
  struct Target {
    public Luid adapter;
    public uint id, mode, technology, rotation, scaling;
    public Rational refresh;
    public uint scan;
    public int available;
    public uint flags;
  }
  /// <summary>
  /// Explicit offsets give each mode entry a fixed 64-byte size matching the native array; Main
  /// reads activeWidth and activeHeight only from entries whose type is 2.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size=64)]
  struct Mode {
    [FieldOffset(0)]
    public uint type;
    [FieldOffset(4)]
    public uint id;
    [FieldOffset(8)]
    public Luid adapter;
    [FieldOffset(16)]
    public uint width;
    [FieldOffset(20)]
    public uint height;
    [FieldOffset(28)]
    public int x;
    [FieldOffset(32)]
    public int y;
    [FieldOffset(40)]
    public uint activeWidth;
    [FieldOffset(44)]
    public uint activeHeight;
  }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  struct SourceName {
    public Header header;
    [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]
    public string name;
  }
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  struct TargetName {
    public Header header;
    public uint flags, technology;
    public ushort manufacturer, product;
    public uint connector;
    [MarshalAs(UnmanagedType.ByValTStr,SizeConst=64)]
    public string name;
    [MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)]
    public string path;
  }
  struct Source {
    public Luid adapter;
    public uint id, mode, flags;
  }
  struct DisplayPath {
    public Source source;
    public Target target;
    public uint flags;
  }
  [DllImport("user32.dll")]
  static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
  [DllImport("user32.dll")]
  static extern int QueryDisplayConfig(uint flags, ref uint pathCount,
    [Out] DisplayPath[] paths, ref uint modeCount, [Out] Mode[] modes, IntPtr topology);
  [DllImport("user32.dll",EntryPoint="DisplayConfigGetDeviceInfo")]
  static extern int SourceInfo(ref SourceName name);
  [DllImport("user32.dll",EntryPoint="DisplayConfigGetDeviceInfo")]
  static extern int TargetInfo(ref TargetName name);
  [DllImport("user32.dll")]
  static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
  [DllImport("user32.dll")]
  static extern IntPtr MonitorFromPoint(Point point, uint flags);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)]
  static extern bool GetMonitorInfo(IntPtr handle, ref Monitor monitor);
  [DllImport("user32.dll")]
  static extern bool SetProcessDpiAwarenessContext(IntPtr context);
  static string Device(IntPtr handle) {
    // GetMonitorInfo needs size set before the call; a failed call yields an empty string instead
    // of throwing.
    Monitor info = new Monitor {size=(uint)Marshal.SizeOf(typeof(Monitor))};
    return GetMonitorInfo(handle,ref info) ? info.device : "";
  }
  static void Main(string[] args) {
    try {
      // Runs before any monitor lookup; where the entry point is missing, the probe carries on
      // without it.
      try { SetProcessDpiAwarenessContext(new IntPtr(-4)); }
      catch(EntryPointNotFoundException) {}
      uint count, modeCount;
      DisplayPath[] paths = null;
      Mode[] modes = null;
      int error = 122;
      // Sizes are re-read on each pass; the loop repeats only while the query returns 122, at most
      // four times.
      for (int attempt = 0; attempt<4 && error==122; attempt++) {
        error = GetDisplayConfigBufferSizes(2,out count,out modeCount);
        if (error != 0) throw new Exception("Display buffer: "+error);
        paths = new DisplayPath[count];
        modes = new Mode[modeCount];
        error = QueryDisplayConfig(2,ref count,paths,ref modeCount,modes,IntPtr.Zero);
        // The array is trimmed to the path count the query filled; modes keeps its full length, so
        // indexes into it are checked below.
        if (error == 0) Array.Resize(ref paths,(int)count);
      }
      if (error != 0) throw new Exception("Display query: "+error);
      List<object> items = new List<object>();
      foreach (DisplayPath path in paths) {
        var source = new SourceName {header=new Header {type=1,
          size=(uint)Marshal.SizeOf(typeof(SourceName)),adapter=path.source.adapter,
          id=path.source.id}};
        if (SourceInfo(ref source)!=0) throw new Exception("Display source unavailable");
        var target = new TargetName {header=new Header {type=2,
          size=(uint)Marshal.SizeOf(typeof(TargetName)),adapter=path.target.adapter,
          id=path.target.id}};
        TargetInfo(ref target);
        if (path.source.mode>=modes.Length) throw new Exception("Display mode unavailable");
        Mode mode = modes[path.source.mode];
        uint width = mode.width, height = mode.height;
        // A valid target entry of type 2 replaces the size; rotation 2 or 4 swaps it, so 1920 by
        // 1080 becomes 1080 by 1920. Position still comes from the source mode.
        if (path.target.mode<modes.Length && modes[path.target.mode].type==2) {
          width = modes[path.target.mode].activeWidth;
          height = modes[path.target.mode].activeHeight;
          if (path.target.rotation==2 || path.target.rotation==4)
            { uint swap=width; width=height; height=swap; }
        }
        // With adapter "0:5" and source 1 the id is "0:5:1"; modeWidth and modeHeight keep the
        // source size.
        items.Add(new {name=source.name,target=target.name,width,
          height,x=mode.x,y=mode.y,modeWidth=mode.width,
          modeHeight=mode.height,
          id=path.source.adapter+":"+path.source.id});
      }
      var screens = new Dictionary<string,string>();
      // Later arguments are name,x,y triples; a repeated name keeps its last device, and a
      // malformed triple throws.
      for (int index = 1; index<args.Length; index++) {
        string[] value = args[index].Split(',');
        screens[value[0]] = Device(MonitorFromPoint(new Point {x=int.Parse(value[1]),
          y=int.Parse(value[2])},0));
      }
      // The first argument is a window handle in decimal.
      string active = args.Length>0 ?
        Device(MonitorFromWindow(new IntPtr(long.Parse(args[0])),2)) : "";
      Console.Write(new JavaScriptSerializer().Serialize(new
        {items,active,screens}));
    } catch (Exception e) {
      // JSON is written only when every step succeeded.
      Console.Error.Write(e.Message);
      Environment.ExitCode = 1;
    }
  }
}
