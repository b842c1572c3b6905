// Stand-in for the Unity engine, which cannot run here: objects, frames, coroutines, input, time,
// audio and file loading, as far as the plug-in and its host call them. There is no sound device,
// so a played sound is one console line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public enum AudioType { WAV }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => FormattableString.Invariant($"({x:F1}, {y:F1}, {z:F1})");
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Input
    {
        internal static KeyCode[] down = new KeyCode[0];

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    /// <summary>The host's handle on the engine: it runs the frames.</summary>
    public static class Engine
    {
        public const int FramesPerSecond = 10;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();
        internal static readonly Dictionary<Object, float> doomed = new Dictionary<Object, float>();
        private static long frame;

        public static void RunFrame(params KeyCode[] keysDown)
        {
            // Time moves by exactly 0.1 s per frame with no real clock, unlike Unity, where the
            // time between frames varies.
            Time.time = (float)++frame / FramesPerSecond;
            Input.down = keysDown;
            // Coroutines started during this frame wait for the next one.
            var waiting = coroutines.ToArray();
            foreach (MonoBehaviour behaviour in behaviours.ToArray()) behaviour.Call("Update");
            foreach (var coroutine in waiting)
            {
                if (!coroutine.routine.MoveNext()) coroutines.Remove(coroutine);
            }
            foreach (Object obj in doomed.Keys.ToArray())
            {
                if (doomed[obj] > Time.time) continue;
                doomed.Remove(obj);
                // Removal calls no OnDestroy, unlike Unity, which calls it on each destroyed
                // MonoBehaviour.
                behaviours.RemoveAll(b => b.gameObject == obj);
                coroutines.RemoveAll(c => c.owner.gameObject == obj);
                Console.WriteLine($"Destroyed {obj.name}");
            }
        }

        public static void Wait(float seconds)
        {
            for (int n = (int)Math.Round(seconds * FramesPerSecond); n > 0; n--) RunFrame();
        }
    }

    public class Object
    {
        public string name;

        public static void Destroy(Object obj, float t = 0f) => Engine.doomed[obj] = Time.time + t;
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class GameObject : Object
    {
        public Transform transform = new Transform();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            if (component is MonoBehaviour behaviour)
            {
                Engine.behaviours.Add(behaviour);
                // Only Awake is called; Unity also calls OnEnable and, before the first Update,
                // Start, which this stub never calls.
                behaviour.Call("Awake");
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
        // It runs to its first yield now; whatever it yields waits one frame.
        public void StartCoroutine(IEnumerator routine)
        {
            // Returns nothing, unlike Unity, which returns a Coroutine handle.
            if (routine.MoveNext()) Engine.coroutines.Add((this, routine));
        }

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;

        public void Play() => Console.WriteLine(FormattableString.Invariant(
            $"Play {gameObject.name} at {transform.position}: clip {clip.length:F2} s, volume {volume:F2}, spatialBlend {spatialBlend}")
            + (spatialBlend > 0f ? FormattableString.Invariant($", {rolloffMode} rolloff {minDistance}-{maxDistance}") : ""));
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        internal string url;
        internal AudioClip clip;

        public Result result { get; private set; }
        public string error { get; private set; }

        // The file is read at once; the caller's yield still waits a frame.
        public object SendWebRequest()
        {
            try
            {
                clip = ReadWav(File.ReadAllBytes(new Uri(url).LocalPath));
            }
            catch (IOException e)
            {
                result = Result.ConnectionError;
                error = e.Message;
                return null;
            }
            if (clip != null)
            {
                result = Result.Success;
            }
            else
            {
                result = Result.DataProcessingError;
                error = "not a RIFF/WAVE file with fmt and data chunks";
            }
            return null;
        }

        // The clip's length is the data chunk's size over the fmt chunk's byte rate.
        private static AudioClip ReadWav(byte[] data)
        {
            // Only the header is read and just the length is set; Unity decodes the samples into
            // the clip.
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return null;
            int byteRate = 0;
            for (int at = 12; at + 8 <= data.Length; at += 8 + BitConverter.ToInt32(data, at + 4))
            {
                string id = Encoding.ASCII.GetString(data, at, 4);
                if (id == "fmt ") byteRate = BitConverter.ToInt32(data, at + 16);
                else if (id == "data" && byteRate > 0) return new AudioClip { length = (float)BitConverter.ToInt32(data, at + 4) / byteRate };
            }
            return null;
        }

        /// <summary>
        /// Does nothing, unlike Unity, which releases the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { url = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
