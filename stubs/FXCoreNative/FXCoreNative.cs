// Stands in for the native FX Core GPU effects engine: it keeps what it is given, hands frames through unchanged and finds no face.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

// Managed state of one native object, kept outside its unmanaged struct and keyed by its address.
internal unsafe class FXNative
{
    static readonly Dictionary<IntPtr, FXNative> objects = new Dictionary<IntPtr, FXNative>();
    readonly Dictionary<string, IntPtr> strings = new Dictionary<string, IntPtr>();
    // Declared properties; the boxed kind is the declared type: bool, int, double or string.
    internal readonly Dictionary<string, object> Props = new Dictionary<string, object>();
    internal readonly List<IntPtr> Items = new List<IntPtr>(), Anims = new List<IntPtr>();
    internal string Type, ID = "", ScriptletID = "", Target = "";
    internal double StartTime;
    internal int Rank;

    internal static readonly object[] EngineProps = { "useSwapChain", false, "renderMode", 0, "refresh", false, "manualClock", false, "resetTime", false, "now", 0.0 };
    internal static readonly object[] CacheProps = { "hasFace", 0, "now", 0.0, "org_face_x1", 0.0, "org_face_y1", 0.0, "org_face_x2", 0.0, "org_face_y2", 0.0,
        "org_face_x3", 0.0, "org_face_y3", 0.0, "org_face_x4", 0.0, "org_face_y4", 0.0 };
    internal static readonly object[] LayerProps = { "visible", true, "selected", false, "pin", false, "align", 0, "sx", 0.0, "sy", 0.0, "dx", 0.0, "dy", 0.0,
        "height", 0.0, "strength", 0.0, "alpha", 1.0, "content", "", "fontName", "" };
    internal static readonly object[] EffectProps = { "enabled", true, "target", 0, "alpha", 1.0 };
    internal static readonly object[] AnimProps = { "start", 0.0, "end", 0.0, "from", 0.0, "to", 0.0 };

    internal FXNative(string type, object[] props)
    {
        Type = type;
        for (int i = 0; i < props.Length; i += 2) Props[(string)props[i]] = props[i + 1];
    }

    internal static void* New(FXNative state)
    {
        IntPtr p = Marshal.AllocHGlobal(IntPtr.Size);
        lock (objects) objects[p] = state;
        return (void*)p;
    }

    internal static FXNative Of(void* p)
    {
        lock (objects) return objects[(IntPtr)p];
    }

    internal static void Free(void* p)
    {
        FXNative state = Of(p);
        foreach (IntPtr s in state.strings.Values) Marshal.FreeHGlobal(s);
        lock (objects) objects.Remove((IntPtr)p);
        Marshal.FreeHGlobal((IntPtr)p);
    }

    // A string handed out stays valid until the same slot is handed out again.
    internal char* Str(string slot, string value)
    {
        IntPtr old;
        if (strings.TryGetValue(slot, out old)) Marshal.FreeHGlobal(old);
        IntPtr s = Marshal.StringToHGlobalUni(value ?? "");
        strings[slot] = s;
        return (char*)s;
    }
}

// An engine's own state besides its properties.
internal class FXNativeEngine : FXNative
{
    internal FXNativeEngine() : base("engine", EngineProps) { }
    internal IntPtr Cache, FacePlayback, RenderWindow, SourceWindow;
    internal FrameCallback Callback;
    internal bool FacePlaybackMode, UseD3DImage;
    internal int Format, Width, Height, SourceWidth, SourceHeight;
    internal string FakeFace;
    internal DateTime ClockStart = DateTime.Now;
}

internal class FXNativeFace : FXNative
{
    internal FXNativeFace() : base("facePlayback", EffectProps) { }
    internal byte[] Source;
    internal int Width, Height, Stride;
    internal static string TemplateMask;
}

// Receives each frame before (processed false) and after (processed true) the engine renders it.
public delegate void FrameCallback(IntPtr bits, int width, int height, int stride, bool processed);

public unsafe struct IFXEngine
{
    int handle;

    public IFXLayer* CreateLayer(string type) { return (IFXLayer*)FXNative.New(new FXNative(type, FXNative.LayerProps)); }
    public IFXEffect* CreateEffect(string type) { return (IFXEffect*)FXNative.New(new FXNative(type, FXNative.EffectProps)); }
    public void* GetCache() { return (void*)State.Cache; }
    public UnmanagedFacePlaybackEffect* GetFacePlaybackEffect() { return (UnmanagedFacePlaybackEffect*)State.FacePlayback; }
    public UnmanagedFacePlaybackEffect* CreateFacePlaybackEffect() { return (UnmanagedFacePlaybackEffect*)FXNative.New(new FXNativeFace()); }
    public void SetLayers(IntPtr[] layers) { State.Items.Clear(); State.Items.AddRange(layers); }
    public void SetFrameCallback(FrameCallback callback) { State.Callback = callback; }
    public void EnableFacePlaybackMode(bool enable) { State.FacePlaybackMode = enable; }
    public bool IsFacePlaybackMode() { return State.FacePlaybackMode; }
    public void SetUseD3DImage(bool use) { State.UseD3DImage = use; }
    public void SetSourceSize(int width, int height) { State.SourceWidth = width; State.SourceHeight = height; }
    public void SetRenderWindow(IntPtr hwnd, bool isSource) { if (isSource) State.SourceWindow = hwnd; else State.RenderWindow = hwnd; }
    // No Direct3D device here, so there is no surface to show.
    public IntPtr GetSurface(bool isSource) { return IntPtr.Zero; }

    public int SetFormat(int format, int width, int height, bool flip)
    {
        if (width <= 0 || height <= 0) return -1;
        State.Format = format; State.Width = width; State.Height = height;
        return 0;
    }

    // The picture shown where a face is missing.
    public void LoadFakeFace(string file) { if (File.Exists(file)) State.FakeFace = file; }

    // Called by the capture and timeline side for each RGB24 frame.
    public void ProcessFrame(IntPtr bits, int width, int height, int stride)
    {
        FrameCallback callback = State.Callback;
        BeginFrame();
        if (callback != null) callback(bits, width, height, stride, false);
        RenderFrame(bits, width, height, stride);
        if (callback != null) callback(bits, width, height, stride, true);
    }

    // Moves the clock on ("now" is the manual clock or the seconds since the last reset) and looks for a face: none is found.
    public void BeginFrame()
    {
        FXNativeEngine engine = State;
        FXNative cache = FXNative.Of((void*)engine.Cache);
        if ((bool)engine.Props["resetTime"])
        {
            engine.ClockStart = DateTime.Now;
            engine.Props["resetTime"] = false;
        }
        cache.Props["now"] = (bool)engine.Props["manualClock"] ? engine.Props["now"] : (DateTime.Now - engine.ClockStart).TotalSeconds;
        cache.Props["hasFace"] = 0;
    }

    // Renders the layers over the frame in place; there is no renderer here, so the frame is left as it is.
    public void RenderFrame(IntPtr bits, int width, int height, int stride) { }

    FXNativeEngine State { get { fixed (IFXEngine* p = &this) return (FXNativeEngine)FXNative.Of(p); } }
}

public unsafe struct IFXLayer { int handle; }
public unsafe struct IFXEffect { int handle; }
public unsafe struct IFXAnim { int handle; }

public unsafe struct UnmanagedFacePlaybackEffect
{
    int handle;

    public void SetSourceImage(IntPtr bits, int width, int height, int stride)
    {
        fixed (UnmanagedFacePlaybackEffect* p = &this)
        {
            FXNativeFace face = (FXNativeFace)FXNative.Of(p);
            face.Source = new byte[stride * height];
            Marshal.Copy(bits, face.Source, 0, face.Source.Length);
            face.Width = width; face.Height = height; face.Stride = stride;
        }
    }
}

public unsafe struct IFXScriptletsLoader
{
    int handle;

    // Reads every file matching the pattern; each becomes the scriptlet "group/file name".
    public void Load(string pattern, string group)
    {
        pattern = pattern.Replace('\\', Path.DirectorySeparatorChar);
        string folder = Path.GetDirectoryName(pattern);
        if (!Directory.Exists(folder)) return;
        FXNative state = State;
        foreach (string file in Directory.GetFiles(folder, Path.GetFileName(pattern)))
            state.Props[group + "/" + Path.GetFileName(file)] = File.ReadAllText(file);
    }

    public void Unload(string group)
    {
        FXNative state = State;
        foreach (string id in new List<string>(state.Props.Keys))
            if (id.StartsWith(group + "/")) state.Props.Remove(id);
    }

    public int GetScriptletsCount(string group)
    {
        int count = 0;
        foreach (string id in State.Props.Keys)
            if (id.StartsWith(group + "/")) count++;
        return count;
    }

    // The scriptlet's text, or null when none is loaded under that id.
    public char* GetScriptlet(string id)
    {
        object text;
        FXNative state = State;
        return state.Props.TryGetValue(id, out text) ? state.Str("scriptlet", (string)text) : null;
    }

    FXNative State { get { fixed (IFXScriptletsLoader* p = &this) return FXNative.Of(p); } }
}

public unsafe struct IFXStringList
{
    int handle;

    public int GetItemCount() { return State.Props.Count; }
    public char* GetItemAt(int index) { FXNative state = State; return state.Str(index.ToString(), (string)state.Props[index.ToString()]); }
    public void Release() { fixed (IFXStringList* p = &this) FXNative.Free(p); }

    FXNative State { get { fixed (IFXStringList* p = &this) return FXNative.Of(p); } }
}

public static unsafe class FXCore
{
    public static IFXEngine* CreateEngine()
    {
        FXNativeEngine engine = new FXNativeEngine();
        engine.Cache = (IntPtr)FXNative.New(new FXNative("cache", FXNative.CacheProps));
        engine.FacePlayback = (IntPtr)FXNative.New(new FXNativeFace());
        return (IFXEngine*)FXNative.New(engine);
    }

    public static void ReleaseEngine(IFXEngine* pEngine)
    {
        FXNativeEngine engine = (FXNativeEngine)FXNative.Of(pEngine);
        FXNative.Free((void*)engine.Cache);
        FXNative.Free((void*)engine.FacePlayback);
        FXNative.Free(pEngine);
    }

    public static IFXScriptletsLoader* CreateScriptletsLoader() { return (IFXScriptletsLoader*)FXNative.New(new FXNative("scriptlets", new object[0])); }

    public static void LoadTemplateMask(string file) { if (File.Exists(file)) FXNativeFace.TemplateMask = file; }

    public static char* GetEffectID(IFXEffect* pEffect) { FXNative e = FXNative.Of(pEffect); return e.Str("id", e.ID); }
    public static char* GetEffectType(IFXEffect* pEffect) { FXNative e = FXNative.Of(pEffect); return e.Str("type", e.Type); }
    public static void InsertEffect(IFXLayer* pLayer, int index, IFXEffect* pEffect) { FXNative.Of(pLayer).Items.Insert(index, (IntPtr)pEffect); }
    public static void AddEffect(IFXLayer* pLayer, IFXEffect* pEffect) { FXNative.Of(pLayer).Items.Add((IntPtr)pEffect); }
    public static bool RemoveEffect(IFXLayer* pLayer, IFXEffect* pEffect) { return FXNative.Of(pLayer).Items.Remove((IntPtr)pEffect); }
    public static int GetEffectCount(IFXLayer* pLayer) { return FXNative.Of(pLayer).Items.Count; }
    public static IFXEffect* GetEffect(IFXLayer* pLayer, int index) { return (IFXEffect*)FXNative.Of(pLayer).Items[index]; }

    // Anims belong to a layer or to an effect.
    public static IFXAnim* CreateAnim(string type) { return (IFXAnim*)FXNative.New(new FXNative(type, FXNative.AnimProps)); }
    public static void AddAnim(void* pOwner, IFXAnim* pAnim) { FXNative.Of(pOwner).Anims.Add((IntPtr)pAnim); }
    public static int GetAnimCount(void* pOwner) { return FXNative.Of(pOwner).Anims.Count; }
    public static IFXAnim* GetAnim(void* pOwner, int index) { return (IFXAnim*)FXNative.Of(pOwner).Anims[index]; }
    public static void SetAnimTarget(IFXAnim* pAnim, string target) { FXNative.Of(pAnim).Target = target; }

    public static void SetRank(IFXLayer* pLayer, int rank) { FXNative.Of(pLayer).Rank = rank; }
    public static int GetRank(IFXLayer* pLayer) { return FXNative.Of(pLayer).Rank; }
    // Layers here draw straight on the canvas.
    public static int GetBaseRank(IFXLayer* pLayer) { return 0; }
    public static char* GetLayerType(IFXLayer* pLayer) { FXNative l = FXNative.Of(pLayer); return l.Str("type", l.Type); }
    public static char* GetScriptletID(IFXLayer* pLayer) { FXNative l = FXNative.Of(pLayer); return l.Str("scriptletID", l.ScriptletID); }
    public static void SetScriptletID(IFXLayer* pLayer, string id) { FXNative.Of(pLayer).ScriptletID = id; }
    public static char* GetLayerID(IFXLayer* pLayer) { FXNative l = FXNative.Of(pLayer); return l.Str("id", l.ID); }
    public static void SetLayerID(IFXLayer* pLayer, string id) { FXNative.Of(pLayer).ID = id; }
    public static double GetLayerStartTime(IFXLayer* pLayer) { return FXNative.Of(pLayer).StartTime; }
    public static void SetLayerStartTime(IFXLayer* pLayer, double time) { FXNative.Of(pLayer).StartTime = time; }

    // Properties of any object (engine, cache, layer, effect, anim): 0 bool or int, 1 float, 2 string, -1 none.
    public static int GetPropType(void* pObject, string name)
    {
        object value;
        if (!FXNative.Of(pObject).Props.TryGetValue(name, out value)) return -1;
        return value is double ? 1 : value is string ? 2 : 0;
    }

    public static int GetPropInt(void* pObject, string name)
    {
        object value = FXNative.Of(pObject).Props[name];
        return value is bool ? ((bool)value ? 1 : 0) : (int)value;
    }

    public static double GetPropFloat(void* pObject, string name) { return (double)FXNative.Of(pObject).Props[name]; }
    public static char* GetPropString(void* pObject, string name) { FXNative o = FXNative.Of(pObject); return o.Str(name, (string)o.Props[name]); }

    // A bool property takes only 0 or 1; a float one also takes an int.
    public static bool SetPropInt(void* pObject, string name, int value)
    {
        FXNative o = FXNative.Of(pObject);
        object old;
        if (!o.Props.TryGetValue(name, out old) || old is string || (old is bool && value != 0 && value != 1)) return false;
        o.Props[name] = old is bool ? (object)(value == 1) : old is double ? (object)(double)value : value;
        return true;
    }

    public static bool SetPropFloat(void* pObject, string name, double value) { return SetProp(pObject, name, value); }
    public static bool SetPropString(void* pObject, string name, string value) { return SetProp(pObject, name, value); }

    static bool SetProp(void* pObject, string name, object value)
    {
        FXNative o = FXNative.Of(pObject);
        object old;
        if (!o.Props.TryGetValue(name, out old) || old.GetType() != value.GetType()) return false;
        o.Props[name] = value;
        return true;
    }
}
