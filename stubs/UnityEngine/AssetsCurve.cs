// Stand-in for the Unity engine's AnimationCurve and Keyframe (UnityEngine). Keys with tangents, sorted by time;
// nothing evaluates them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        /// <summary>
        /// Public fields here, where Unity's Keyframe exposes time, value and both tangents as
        /// properties, so there they can't be passed by ref.
        /// </summary>
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys) { if (keys != null) { m_Keys.AddRange(keys); Sort(); } }
        public AnimationCurve() { }

        void Sort() => m_Keys.Sort((a, b) => a.time.CompareTo(b.time));

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    }
}
