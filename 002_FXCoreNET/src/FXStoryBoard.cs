/*
 * A storyboard is a list of segments, each with a start time, its own face playback effect and a
 * snapshot of the engine's layers. The engine finds the segment for a time with SegmentAt, which
 * returns the latest segment only if segments were added in rising start order. Segments need the
 * engine the storyboard was attached to.
 */
using System.Collections.Generic;

namespace FXCoreNET
{
    public class FXStoryBoard
    {
        List<FXStorySegment> segments = new List<FXStorySegment>();
        int currentSegmentIndex;
        internal FXEngine engine;

        public int CurrentSegmentIndex
        {
            set { currentSegmentIndex = value; }
        }

        public int SegmentsCount
        {
            get { return segments.Count; }
        }

        public FXStorySegment CurrentSegment
        {
            get { return GetSegment(currentSegmentIndex); }
        }

        public void AddSegment(double start)
        {
            segments.Add(new FXStorySegment(engine, start));
        }

        public FXStorySegment GetSegment(int index)
        {
            // Out-of-range indexes, including a current index with an empty list, give null
            // instead of throwing.
            return index >= 0 && index < segments.Count ? segments[index] : null;
        }

        public void ReleaseSegments()
        {
            segments.Clear();
        }

        // The last segment started at or before the given time.
        internal FXStorySegment SegmentAt(double time)
        {
            FXStorySegment found = null;
            foreach (FXStorySegment segment in segments)
                if (segment.start <= time) found = segment;
            return found;
        }
    }

    public class FXStorySegment
    {
        FXEngine engine;
        internal double start;
        List<FXLayer> layers = new List<FXLayer>();
        FacePlaybackEffect facePlayback;

        internal FXStorySegment(FXEngine engine, double start)
        {
            this.engine = engine;
            this.start = start;
            facePlayback = engine.CreateFacePlayback();
        }

        public IEnumerable<FXLayer> Layers
        {
            get { return layers; }
        }

        public FacePlaybackEffect FacePlayback
        {
            get { return facePlayback; }
        }

        // Takes the engine's current layers as this segment's, from its start time on.
        public void UpdateInternalLayers()
        {
            // The list is a copy, but the layer objects are shared, so StartTime is also set on
            // the engine's own layers.
            layers = new List<FXLayer>(engine.Layers);
            foreach (FXLayer layer in layers)
                layer.StartTime = start;
        }
    }
}
