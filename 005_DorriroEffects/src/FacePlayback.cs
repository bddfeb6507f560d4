/*
 * Stores and replays a tracked face: a time-sorted list of four-corner face quads plus a keyframed
 * scale-and-offset animation, both saved to and loaded from one XML file. FacePath owns the two
 * lists and writes the "faces" element itself, handing the "anim" element to SizePosAnim.
 * FacePlaybackEffect turns a host time into path time, picks the nearest recorded face, and
 * outside edit mode reads the interpolated Scale, Dx and Dy from the animation. The corner and
 * rectangle methods then map that face through point * Scale + offset. SetCurrentTime must have
 * found a face before those methods run, because they read faceData.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using System.Globalization;
using System.Runtime.InteropServices;
using FXCoreNET;

namespace FXCoreNET
{
    /// <summary>
    /// One animation sample, applied to a point as (X * Scale + Dx, Y * Scale + Dy); SizePosAnim
    /// treats (1, 0, 0) as the identity.
    /// </summary>
    public struct SizePosData
    {
        public double Scale;
        public double Dx;
        public double Dy;

        public SizePosData(double scale, double dx, double dy)
        {
            Scale = scale;
            Dx = dx;
            Dy = dy;
        }
    }

    public class SizePosAnim
    {
        /// <summary>
        /// Keyed by time in ascending order, so index i and i + 1 are always neighbouring keyframes
        /// for interpolation.
        /// </summary>
        SortedList<double, SizePosData> mKeyFrames;

        /// <summary>
        /// Returns the index of the last key at or before time, clamped to the list: with keys [0,
        /// 2, 5], time 3 gives 1, time 6 gives 2 and time -1 gives 0. The loop starts at 1 so the
        /// result never drops below 0.
        /// </summary>
        protected int GetKeyFrameBefore(double time, IList<double> keyFramesTime)
        {
            int index = 1;
            for (index = 1; index < keyFramesTime.Count; ++index)
                if (keyFramesTime[index] > time) break;
            return index - 1;
        }

        public SizePosAnim()
        {
            mKeyFrames = new SortedList<double, SizePosData>();
        }

        public void Serialize(XmlDocument doc, XmlElement animElem)
        {
            int i;
            XmlElement keyElem = null;
            CultureInfo ci = null;

            ci = new CultureInfo("en-US");
            for (i = 0; i < mKeyFrames.Count; ++i)
            {
                keyElem = doc.CreateElement("key");
                // The time is written at full precision, but the three values are rounded to three
                // decimals; the fixed en-US culture keeps the decimal point a dot whatever the
                // machine's locale.
                keyElem.SetAttribute("t", mKeyFrames.Keys[i].ToString(ci));
                keyElem.SetAttribute("s", String.Format(ci, "{0:0.###}", mKeyFrames.Values[i].Scale));
                keyElem.SetAttribute("dx", String.Format(ci, "{0:0.###}", mKeyFrames.Values[i].Dx));
                keyElem.SetAttribute("dy", String.Format(ci, "{0:0.###}", mKeyFrames.Values[i].Dy));
                animElem.AppendChild(keyElem);
            }
        }

        /// <summary>
        /// Replaces every existing keyframe. If two key elements share a "t", the later one
        /// overwrites the earlier, because assignment by key replaces the entry.
        /// </summary>
        public void Deserialize(XmlElement animElem)
        {
            CultureInfo ci = null;

            mKeyFrames = new SortedList<double, SizePosData>();
            ci = new CultureInfo("en-US");
            foreach (XmlElement keyElem in animElem.SelectNodes("key"))
            {
                double t = Double.Parse(keyElem.GetAttribute("t"), ci);
                SizePosData sp = new SizePosData();
                sp.Scale = Double.Parse(keyElem.GetAttribute("s"), ci);
                sp.Dx = Double.Parse(keyElem.GetAttribute("dx"), ci);
                sp.Dy = Double.Parse(keyElem.GetAttribute("dy"), ci);
                mKeyFrames[t] = sp;
            }
        }

        /// <summary>
        /// Linearly interpolates between the keyframes around time and holds the last keyframe's
        /// value past the end. With no keyframes it returns the identity.
        /// </summary>
        public SizePosData GetSizePos(double time)
        {
            int index;
            double t0;
            double t1;
            SizePosData result;
            double r;

            if (mKeyFrames.Count == 0)
            {
                return new SizePosData(1, 0, 0);
            }

            // This is a valid index because the list is not empty here.
            index = GetKeyFrameBefore(time, mKeyFrames.Keys);
            if (index < mKeyFrames.Count - 1)
            {
                t0 = mKeyFrames.Keys[index];
                t1 = mKeyFrames.Keys[index + 1];
                SizePosData sp0 = mKeyFrames.Values[index];
                SizePosData sp1 = mKeyFrames.Values[index + 1];
                // With key 0 at scale 1 and key 2 at scale 3, time 0.5 gives r = 0.25 and a scale
                // of 1 * 0.75 + 3 * 0.25 = 1.5. Keys in a SortedList are distinct, so t1 - t0 is
                // never zero.
                r = (time - t0) / (t1 - t0);
                result.Scale = sp0.Scale * (1 - r) + sp1.Scale * r;
                result.Dx = sp0.Dx * (1 - r) + sp1.Dx * r;
                result.Dy = sp0.Dy * (1 - r) + sp1.Dy * r;
            }
            else
            {
                // At or after the last key the value is held constant rather than interpolated.
                result = mKeyFrames.Values[index];
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the list, keeping only keys earlier than time and then adding this one, so
        /// every later keyframe is discarded. With keys [0, 2, 5], setting 2 leaves [0, 2] with the
        /// new value at 2.
        /// </summary>
        public void SetKeyFrame(SizePosData sizepos, double time)
        {
            int index;
            SortedList<double, SizePosData> newKeyFrames = null;

            newKeyFrames = new SortedList<double, SizePosData>();

            for (index = 0; index < mKeyFrames.Count; ++index)
            {
                // stop at the first key frame whose time >= given time
                if (mKeyFrames.Keys[index] >= time) break;
                newKeyFrames[mKeyFrames.Keys[index]] = mKeyFrames.Values[index];
            }

            newKeyFrames[time] = sizepos;

            mKeyFrames = newKeyFrames;
        }
    }

    /// <summary>
    /// One tracked frame. The four corners are read and written only when hasFace is true;
    /// otherwise they stay at their default (0, 0).
    /// </summary>
    public class FaceData
    {
        public bool hasFace;
        public PointF[] corners;
        public PointF[] features;

        public FaceData()
        {
            hasFace = false;
            corners = new PointF[4];
            features = new PointF[4];
        }
    }

    /// <summary>
    /// The faces list and the animation are separate: faces record where the face was, and the
    /// animation positions it on output.
    /// </summary>
    public class FacePath
    {
        private SortedList<double, FaceData> faces;
        private SizePosAnim anim;

        public SortedList<double, FaceData> Faces
        {
            get
            {
                return faces;
            }
        }

        public SizePosAnim Anim
        {
            get
            {
                return anim;
            }
        }

        public FacePath()
        {
            faces = new SortedList<double, FaceData>();
            anim = new SizePosAnim();
        }

        /// <summary>
        /// Writes a root "dorriro" element with version "2.0" holding "faces" and then "anim".
        /// </summary>
        public void Save(string fileName)
        {
            int i;
            XmlElement e = null;
            CultureInfo ci = null;

            XmlDocument doc = null;
            XmlElement eMoo = null;
            XmlElement eFaces = null;
            XmlElement eAnim;

            eAnim = null;

            doc = new XmlDocument();
            eMoo = doc.CreateElement("dorriro");
            doc.AppendChild(eMoo);
            eMoo.SetAttribute("version", "2.0");

            eFaces = doc.CreateElement("faces");
            eMoo.AppendChild(eFaces);

            CultureInfo ciUS = new CultureInfo("en-US");
            for (i = 0; i < faces.Count; ++i)
            {
                e = doc.CreateElement("face");
                // Face times are rounded to three decimals here, while corners keep four. Times
                // closer together than that can load back as one key.
                e.SetAttribute("t", String.Format(ciUS, "{0:0.###}", faces.Keys[i]));
                // bool.ToString writes "True" or "False", which Boolean.Parse in Load reads back.
                e.SetAttribute("hasFace", faces.Values[i].hasFace.ToString());
                ci = new CultureInfo("en-US");
                if (faces.Values[i].hasFace)
                {
                    e.SetAttribute("x1", String.Format(ci, "{0:0.####}", faces.Values[i].corners[0].X));
                    e.SetAttribute("y1", String.Format(ci, "{0:0.####}", faces.Values[i].corners[0].Y));
                    e.SetAttribute("x2", String.Format(ci, "{0:0.####}", faces.Values[i].corners[1].X));
                    e.SetAttribute("y2", String.Format(ci, "{0:0.####}", faces.Values[i].corners[1].Y));
                    e.SetAttribute("x3", String.Format(ci, "{0:0.####}", faces.Values[i].corners[2].X));
                    e.SetAttribute("y3", String.Format(ci, "{0:0.####}", faces.Values[i].corners[2].Y));
                    e.SetAttribute("x4", String.Format(ci, "{0:0.####}", faces.Values[i].corners[3].X));
                    e.SetAttribute("y4", String.Format(ci, "{0:0.####}", faces.Values[i].corners[3].Y));
                }
                eFaces.AppendChild(e);
            }

            eAnim = doc.CreateElement("anim");
            anim.Serialize(doc, eAnim);
            eMoo.AppendChild(eAnim);

            doc.Save(fileName);
        }

        /// <summary>
        /// Expects the layout written by Save. A missing or malformed attribute makes Parse throw
        /// partway through, after faces has already been reset.
        /// </summary>
        public void Load(string fileName)
        {
            FaceData face;
            CultureInfo ci;
            XmlNodeList nodes;
            XmlElement eMoo;
            XmlDocument doc = null;

            eMoo = null;
            nodes = null;
            ci = null;
            face = null;

            // The faces list is always replaced, while anim is replaced only when an "anim"
            // element is present; otherwise it keeps its current keyframes.
            faces = new SortedList<double, FaceData>();

            doc = new XmlDocument();
            doc.Load(fileName);
            eMoo = doc.DocumentElement;

            nodes = eMoo.SelectNodes("faces/face");
            ci = new CultureInfo("en-US");
            foreach (XmlElement e in nodes)
            {
                double t = Double.Parse(e.GetAttribute("t"), ci);
                face = new FaceData();
                face.hasFace = Boolean.Parse(e.GetAttribute("hasFace"));
                if (face.hasFace)
                {
                    face.corners[0].X = Single.Parse(e.GetAttribute("x1"), ci);
                    face.corners[0].Y = Single.Parse(e.GetAttribute("y1"), ci);
                    face.corners[1].X = Single.Parse(e.GetAttribute("x2"), ci);
                    face.corners[1].Y = Single.Parse(e.GetAttribute("y2"), ci);
                    face.corners[2].X = Single.Parse(e.GetAttribute("x3"), ci);
                    face.corners[2].Y = Single.Parse(e.GetAttribute("y3"), ci);
                    face.corners[3].X = Single.Parse(e.GetAttribute("x4"), ci);
                    face.corners[3].Y = Single.Parse(e.GetAttribute("y4"), ci);
                }
                // A repeated time keeps the last face read for it.
                faces[t] = face;
            }

            nodes = eMoo.SelectNodes("anim");
            // for compatibility from v1.0 to v2.0
            if (nodes.Count > 0)
            {
                anim.Deserialize(((XmlElement)(nodes[0])));
            }
        }

        /// <summary>
        /// Computes the scale and offset that place the first detected face's bounding-box centre
        /// at (x, y) with a height of s, and stores that as the keyframe at time 0. That call drops
        /// every later keyframe. If no frame has a face, nothing changes.
        /// </summary>
        public void SetDesiredSizePos(double x, double y, double s)
        {
            int i;
            FaceData face = null;
            PointF topLeft;
            PointF bottomRight;
            double cx;
            double cy;
            double ch;
            SizePosData sp;

            for (i = 0; i < faces.Count; ++i)
            {
                if (faces.Values[i].hasFace)
                {
                    face = faces.Values[i];
                    break;
                }
            }

            if (face == null)
            {
                return;
            }

            // The bounds start from opposite extremes so the first corner sets both of them.
            topLeft = new PointF(1E+06f, 1E+06f);
            bottomRight = new PointF(-1E+06f, -1E+06f);
            foreach (PointF p in face.corners)
            {
                if (p.X < topLeft.X)
                    topLeft.X = p.X;
                if (p.Y < topLeft.Y)
                    topLeft.Y = p.Y;
                if (p.X > bottomRight.X)
                    bottomRight.X = p.X;
                if (p.Y > bottomRight.Y)
                    bottomRight.Y = p.Y;
            }
            cx = (Convert.ToDouble(topLeft.X) + Convert.ToDouble(bottomRight.X)) * 0.5;
            cy = (Convert.ToDouble(topLeft.Y) + Convert.ToDouble(bottomRight.Y)) * 0.5;
            ch = Convert.ToDouble(bottomRight.Y) - Convert.ToDouble(topLeft.Y);
            sp = new SizePosData();
            // With a box from (100, 50) to (200, 250), cx = 150, cy = 150 and ch = 200. Asking for
            // s = 100 at x = 320 gives Scale 0.5 and Dx = 320 - 75 = 245, so the centre maps to
            // 150 * 0.5 + 245 = 320.
            sp.Scale = s / ch;
            sp.Dx = x - cx * sp.Scale;
            sp.Dy = y - cy * sp.Scale;
            Anim.SetKeyFrame(sp, 0);
        }

        /// <summary>
        /// Forwards to SetDesiredSizePos, reading dx and dy as the target centre and height as the
        /// target face height.
        /// </summary>
        public void SetDefaultPinning(double dx, double dy, double height)
        {
            SetDesiredSizePos(dx, dy, height);
        }
    }

    public partial class FacePlaybackEffect : FXEffect
    {
        private FacePath facePath;
        private double m_currentTime;
        private FaceData faceData;
        private bool editMode;
        private int m_width;
        private int m_height;

        public double Dx;
        public double Dy;
        public double Scale;

        /// <summary>
        /// These three map host time into path time in SetCurrentTime as (time - TimelineStartTime)
        /// / ScaleTime + EffectStartTime.
        /// </summary>
        public double TimelineStartTime;
        public double EffectStartTime;
        public double ScaleTime;

        public FacePath Path
        {
            set
            {
                facePath = value;
                if (value != null)
                {
                    // Assigning a path also loads its starting placement, so Scale, Dx and Dy are
                    // valid before the first SetCurrentTime call.
                    SizePosData sp = facePath.Anim.GetSizePos(0);
                    Scale = sp.Scale;
                    Dx = sp.Dx;
                    Dy = sp.Dy;
                }
            }

            get
            {
                return facePath;
            }
        }

        public FaceData CurrentFaceData
        {
            get
            {
                return faceData;
            }
        }

        public int Width
        {
            get
            {
                return m_width;
            }
        }

        public int Height
        {
            get
            {
                return m_height;
            }
        }

        public double CurrentTime
        {
            get
            {
                return m_currentTime;
            }
        }

        public bool EditMode
        {
            // MarshalAs U1 passes the bool across the native boundary as a single byte.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return editMode;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                editMode = value;
            }
        }

        /// <summary>
        /// Reports whether the nearest face from the last SetCurrentTime call exists and was
        /// detected. The corner and rectangle methods assume this is true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal bool HasFace()
        {
            if (faceData == null)
            {
                return false;
            }
            return faceData.hasFace;
        }

        internal void SetSize(int width, int height)
        {
            m_width = width;
            m_height = height;
        }

        /// <summary>
        /// With TimelineStartTime 4, ScaleTime 2 and EffectStartTime 1, host time 10 maps to (10 -
        /// 4) / 2 + 1 = 4.
        /// </summary>
        internal void SetCurrentTime(double time)
        {
            int a = 0;
            int b;
            int m;

            time = (time - TimelineStartTime) / ScaleTime + EffectStartTime;

            // With no recorded faces, the current time, face and placement all keep their previous
            // values.
            if (facePath.Faces.Count <= 0)
            {
                return;
            }

            m_currentTime = time;

            // find the closest face
            b = facePath.Faces.Count - 1;
            // A binary search that narrows to adjacent indices a and b with Keys[a] < time <=
            // Keys[b], unless time lies outside the range. With keys [0, 1, 2, 3] and time 2.4, it
            // ends with a = 2 and b = 3.
            while (b > a + 1)
            {
                m = (a + b) / 2;
                if (facePath.Faces.Keys[m] < time)
                    a = m;
                else
                    b = m;
            }
            m = a;
            // Picks the nearer of the two keys, and a tie goes to a. For time 2.4, 0.4 is not
            // greater than 0.6, so key 2 wins. With a single face, a = b = 0.
            if (a < b && (time - facePath.Faces.Keys[a]) > (facePath.Faces.Keys[b] - time))
                m = b;
            faceData = facePath.Faces.Values[m];

            // In edit mode Scale, Dx and Dy are left as the caller set them, so manual adjustments
            // are not overwritten while scrubbing.
            if (!editMode)
            {
                SizePosData sp = facePath.Anim.GetSizePos(time);
                Scale = sp.Scale;
                Dx = sp.Dx;
                Dy = sp.Dy;
            }
        }

        /// <summary>
        /// Applies the current scale and offset to each of the four recorded corners, in the same
        /// order as the face's corners.
        /// </summary>
        public PointF[] GetPasteCorners()
        {
            int i;
            PointF[] res = null;

            res = new PointF[4];
            for (i = 0; i < 4; ++i)
            {
                res[i] = new PointF(
                    (float)(faceData.corners[i].X * Scale + Dx),
                    (float)(faceData.corners[i].Y * Scale + Dy));
            }
            return res;
        }

        /// <summary>
        /// Axis-aligned bounding box of the current face's corners in source coordinates, before
        /// scale and offset.
        /// </summary>
        public RectangleF GetOriginalFaceRect()
        {
            PointF topLeft;
            PointF bottomRight;

            topLeft = new PointF(1E+06f, 1E+06f);
            bottomRight = new PointF(-1E+06f, -1E+06f);

            foreach (PointF p in faceData.corners)
            {
                if (p.X < topLeft.X)
                    topLeft.X = p.X;
                if (p.Y < topLeft.Y)
                    topLeft.Y = p.Y;
                if (p.X > bottomRight.X)
                    bottomRight.X = p.X;
                if (p.Y > bottomRight.Y)
                    bottomRight.Y = p.Y;
            }

            return new RectangleF(topLeft.X, topLeft.Y, (float)(bottomRight.X - topLeft.X), (float)(bottomRight.Y - topLeft.Y));
        }

        /// <summary>
        /// Bounding box of the transformed corners; for a positive Scale this is the original
        /// rectangle scaled by Scale and shifted by (Dx, Dy).
        /// </summary>
        public RectangleF GetPasteFaceRect()
        {
            int i;
            PointF[] corners = null;
            PointF topLeft;
            PointF bottomRight;

            topLeft = new PointF(1E+06f, 1E+06f);
            bottomRight = new PointF(-1E+06f, -1E+06f);

            corners = GetPasteCorners();

            for (i = 0; i < corners.Length; ++i)
            {
                PointF p = corners[i];
                if (p.X < topLeft.X)
                    topLeft.X = p.X;
                if (p.Y < topLeft.Y)
                    topLeft.Y = p.Y;
                if (p.X > bottomRight.X)
                    bottomRight.X = p.X;
                if (p.Y > bottomRight.Y)
                    bottomRight.Y = p.Y;
            }

            return new RectangleF(topLeft.X, topLeft.Y, (float)(bottomRight.X - topLeft.X), (float)(bottomRight.Y - topLeft.Y));
        }

        /// <summary>
        /// Stores the current placement as a keyframe at the last path time. Per SetKeyFrame, this
        /// removes every keyframe after that time.
        /// </summary>
        public void ConfirmKeyFrame()
        {
            SizePosData sp = new SizePosData(Scale, Dx, Dy);

            facePath.Anim.SetKeyFrame(sp, m_currentTime);
        }

        /// <summary>
        /// Passes the bitmap to the native effect object behind m_pEffect through the
        /// pointer-taking overload.
        /// </summary>
        public void SetSourceImage(Bitmap src)
        {
            unsafe
            {
                UnmanagedFacePlaybackEffect* pEffect = (UnmanagedFacePlaybackEffect*)m_pEffect;
                SetSourceImage(pEffect, src);
            }
        }
    }
}
