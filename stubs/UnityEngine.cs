// 替身(stand-in):Unity 引擎(UnityEngine.dll)中 CollectorDeployer 用到的部分,不是 Unity 本身。
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public Vector3 normalized
        {
            get
            {
                float m = (float)Math.Sqrt(sqrMagnitude);
                return m > 0f ? this * (1f / m) : zero;
            }
        }

        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public override string ToString() { return string.Format("({0:F1}, {1:F1}, {2:F1})", x, y, z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public static class Mathf
    {
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
    }

    public class MonoBehaviour
    {
    }

    /// <summary>
    /// Only F8 and F9 are defined, with Unity's numbers. Unity's enum covers every key, so other
    /// key names typed into the host fail to parse here.
    /// </summary>
    public enum KeyCode
    {
        F8 = 289,
        F9 = 290,
    }

    public static class Input
    {
        // 这一帧按下的键,由宿主(引擎)设置
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
    }
}
