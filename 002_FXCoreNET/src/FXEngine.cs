/*
 * Managed front end to a native effects engine. It keeps the layer list and pushes it to the
 * engine as raw pointers whenever the list changes, and it loads scriptlets as XML layers. Frames
 * run either on demand through GetProcessedFrame or through a native callback that raises managed
 * events. In face playback mode, the face effect of the storyboard segment active at the engine's
 * "now" cache value is driven first. Engine, layer and effect properties all pass through the
 * static _GetProp and _SetProp helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;

namespace FXCoreNET
{
    public delegate void FrameEventHandler(Bitmap frame);

    /// <summary>
    /// _GetProp compares native type codes with these ordinals (0, 1, 2), so reordering changes
    /// which getter is used.
    /// </summary>
    public enum FXProp { PROPERTY_BOOL, PROPERTY_FLOAT, PROPERTY_STRING }

    public class FXEngine
    {
        public const int FormatRGB24 = 1;

        unsafe IFXEngine* m_pEngine;
        List<FXLayer> layers = new List<FXLayer>();
        FacePlaybackEffect facePlayback;
        FXStoryBoard storyBoard;
        /// <summary>
        /// Kept in a field for the engine's lifetime, because a delegate handed to native code must
        /// stay referenced or the collector may reclaim it.
        /// </summary>
        FrameCallback frameCallback;
        bool needRawFrame;
        D3DImages d3dImages;

        public event FrameEventHandler OnFrameReceived, OnFrameProcessed;

        internal unsafe FXEngine(IFXEngine* pEngine)
        {
            m_pEngine = pEngine;
            facePlayback = new FacePlaybackEffect(pEngine->GetFacePlaybackEffect());
            frameCallback = new FrameCallback(OnNativeFrame);
            pEngine->SetFrameCallback(frameCallback);
        }

        public unsafe IFXEngine* _getInternalObject()
        {
            return m_pEngine;
        }

        public FXScriptletsLoader ScriptletsLoader { get; set; }

        public List<FXLayer> Layers
        {
            get { return layers; }
        }

        public FacePlaybackEffect FacePlayback
        {
            get { return facePlayback; }
        }

        public FXStoryBoard StoryBoard
        {
            get { return storyBoard; }
            // New segments get their face effect from this engine, so set the storyboard here
            // before calling AddSegment.
            set { storyBoard = value; if (value != null) value.engine = this; }
        }

        public bool NeedRawFrame
        {
            set { needRawFrame = value; }
        }

        public unsafe bool UseD3DImage
        {
            set { m_pEngine->SetUseD3DImage(value); }
        }

        // The WPF images are kept in their own class, so the engine loads where WPF is missing.
        class D3DImages
        {
            internal FXD3DImage Src, Processed;
            internal D3DImages(FXEngine engine) { Src = new FXD3DImage(engine, true); Processed = new FXD3DImage(engine, false); }
        }

        public FXD3DImage D3DSrcImg
        {
            // Either getter creates both images together on first access.
            get { return (d3dImages ?? (d3dImages = new D3DImages(this))).Src; }
        }

        public FXD3DImage D3DProcessedImg
        {
            get { return (d3dImages ?? (d3dImages = new D3DImages(this))).Processed; }
        }

        public unsafe void SetRenderWindow(IntPtr? hwnd, bool isSource)
        {
            // A null handle is passed as IntPtr.Zero.
            m_pEngine->SetRenderWindow(hwnd ?? IntPtr.Zero, isSource);
        }

        public unsafe void SetSourceSize(int width, int height)
        {
            m_pEngine->SetSourceSize(width, height);
        }

        public unsafe void SetFormat(int format, int width, int height, bool flip)
        {
            if (m_pEngine->SetFormat(format, width, height, flip) < 0)
                throw new Exception("Failed to set the engine format");
        }

        public unsafe void LoadFakeFace(string file)
        {
            m_pEngine->LoadFakeFace(file);
        }

        public unsafe void EnableFacePlaybackMode(bool enable)
        {
            m_pEngine->EnableFacePlaybackMode(enable);
        }

        public unsafe bool SetPropValue(string name, object value)
        {
            return _SetProp(m_pEngine, name, value);
        }

        public unsafe object GetCacheValue(string name)
        {
            return _GetProp(m_pEngine->GetCache(), name);
        }

        public unsafe FXLayer CreateLayer(string type)
        {
            return new FXLayer(m_pEngine->CreateLayer(type));
        }

        public unsafe FXEffect CreateEffect(string type)
        {
            return new FXEffect(m_pEngine->CreateEffect(type));
        }

        internal unsafe FacePlaybackEffect CreateFacePlayback()
        {
            return new FacePlaybackEffect(m_pEngine->CreateFacePlaybackEffect());
        }

        public void SetLayers(List<FXLayer> list)
        {
            // Copied, so later edits to the caller's list don't reach the engine.
            layers = new List<FXLayer>(list);
            UpdateLayers();
        }

        // Finds the first layer of the given type.
        public FXLayer FindLayer(string type)
        {
            foreach (FXLayer layer in layers)
                if (layer.LayerType == type) return layer;
            return null;
        }

        public FXLayer GetLayerByID(string id)
        {
            foreach (FXLayer layer in layers)
                if (layer.ID == id) return layer;
            return null;
        }

        // The scriptlet's layers replace those from its own group: one story scene replaces another,
        // while "app/" overlays add to it.
        public unsafe void ApplyScriptlet(string scriptletID)
        {
            // Throws when there is no loader or the loader has no text for this ID.
            char* text = ScriptletsLoader == null ? null : ScriptletsLoader._GetInternalObject()->GetScriptlet(scriptletID);
            if (text == null)
                throw new Exception("Scriptlet not loaded: " + scriptletID);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(new String(text));

            // The group is everything up to and including the last '/', so "story/scene2" gives
            // "story/". An ID without '/' gives "", which every layer matches, so all layers are
            // removed.
            string group = scriptletID.Substring(0, scriptletID.LastIndexOf('/') + 1);
            layers.RemoveAll(l => l.ScriptletID.StartsWith(group));
            foreach (XmlElement layerElem in doc.DocumentElement.SelectNodes("layer"))
            {
                FXLayer layer = FXLayer.Deserialize(this, layerElem);
                // Layers untagged in the XML take this ID, so the next scriptlet of the same group
                // removes them.
                if (layer.ScriptletID == "") layer.ScriptletID = scriptletID;
                layers.Add(layer);
            }
            UpdateLayers();
        }

        public unsafe Bitmap GetProcessedFrame(Bitmap frame)
        {
            Rectangle rect = new Rectangle(0, 0, frame.Width, frame.Height);
            // The copy in 24-bit RGB is what RenderFrame draws into; the caller's bitmap is
            // untouched.
            Bitmap result = frame.Clone(rect, PixelFormat.Format24bppRgb);
            m_pEngine->BeginFrame();
            // Face playback receives the unprocessed copy before the native render overwrites it.
            DriveFacePlayback(result.Width, result.Height, result);
            BitmapData data = result.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            m_pEngine->RenderFrame(data.Scan0, data.Width, data.Height, data.Stride);
            result.UnlockBits(data);
            return result;
        }

        unsafe void UpdateLayers()
        {
            // Native code gets pointers only; the managed list keeps the wrappers.
            IntPtr[] pLayers = new IntPtr[layers.Count];
            for (int i = 0; i < pLayers.Length; i++)
                pLayers[i] = (IntPtr)layers[i]._getInternalObject();
            m_pEngine->SetLayers(pLayers);
        }

        // In face playback mode the face effect (the storyboard segment's one, if any) follows the engine clock.
        unsafe void DriveFacePlayback(int width, int height, Bitmap source)
        {
            if (!m_pEngine->IsFacePlaybackMode()) return;
            double now = (double)GetCacheValue("now");
            // With segments at 0 and 10 and now at 7.5, the first is picked. Before any segment
            // starts, the engine's own face effect is used.
            FXStorySegment segment = storyBoard == null ? null : storyBoard.SegmentAt(now);
            FacePlaybackEffect face = segment == null ? facePlayback : segment.FacePlayback;
            face.SetSize(width, height);
            // Time is set only when Path is non-null.
            if (face.Path != null) face.SetCurrentTime(now);
            if (source != null) face.SetSourceImage(source);
        }

        void OnNativeFrame(IntPtr bits, int width, int height, int stride, bool processed)
        {
            // Raw callback frames drive face playback without a source image.
            if (!processed) DriveFacePlayback(width, height, null);
            // Raw frames are raised only when NeedRawFrame is set; processed frames always go to
            // OnFrameProcessed if it has handlers.
            FrameEventHandler handler = processed ? OnFrameProcessed : needRawFrame ? OnFrameReceived : null;
            if (handler == null) return;
            // This bitmap wraps the native buffer without copying it. Handlers get a clone that
            // outlives the callback, and that clone is theirs to dispose.
            using (Bitmap frame = new Bitmap(width, height, stride, PixelFormat.Format24bppRgb, bits))
                handler(frame.Clone(new Rectangle(0, 0, width, height), PixelFormat.Format24bppRgb));
        }

        // Property values cross as int (bool and int), double (float) or string.
        internal static unsafe object _GetProp(void* pObject, string name)
        {
            switch (FXCore.GetPropType(pObject, name))
            {
                case (int)FXProp.PROPERTY_BOOL: return FXCore.GetPropInt(pObject, name);
                case (int)FXProp.PROPERTY_FLOAT: return FXCore.GetPropFloat(pObject, name);
                case (int)FXProp.PROPERTY_STRING: return new String(FXCore.GetPropString(pObject, name));
            }
            // Any other type code gives null.
            return null;
        }

        internal static unsafe bool _SetProp(void* pObject, string name, object value)
        {
            // A bool becomes 1 or 0. Other types, such as long or decimal, return false without
            // calling native code.
            if (value is int || value is bool) return FXCore.SetPropInt(pObject, name, Convert.ToInt32(value));
            if (value is double || value is float) return FXCore.SetPropFloat(pObject, name, Convert.ToDouble(value));
            if (value is string) return FXCore.SetPropString(pObject, name, (string)value);
            return false;
        }
    }
}
