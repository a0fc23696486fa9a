// Stand-in for the Unity engine, not Unity itself: time, logging, the application, maths and the frame step
// that a host calls in its loop (Unity runs this loop itself).
using System;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        private static bool stepping;

        // One frame: advances Time, resumes coroutines, then calls Update and LateUpdate on live behaviours of active objects.
        public static void Step()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            stepping = true;
            Time.Advance();
            // Unlike Unity, this never calls Start, FixedUpdate or OnDisable. It also resumes
            // coroutines before Update, where Unity resumes most of them after Update and before
            // LateUpdate.
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            bool Live(MonoBehaviour behaviour) => !behaviour.destroyed && behaviour.gameObject.activeInHierarchy;
            foreach (var behaviour in behaviours.Where(Live))
            {
                behaviour.RunCoroutines();
            }

            foreach (var message in new[] {"Update", "LateUpdate"})
            {
                foreach (var behaviour in behaviours.Where(Live))
                {
                    behaviour.Call(message);
                }
            }

            stepping = false;
            if (!Application.isPlaying)
            {
                Quit();
            }
        }

        internal static void Quit()
        {
            foreach (var behaviour in GameObject.all.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray())
            {
                behaviour.Call("OnApplicationQuit");
            }
        }

        internal static void RequestQuit()
        {
            if (!stepping)
            {
                Quit();
            }
        }
    }

    public static class Application
    {
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
        public static bool isPlaying { get; private set; } = true;

        // Like Unity: OnApplicationQuit runs at the end of the current frame, and the host's loop ends.
        public static void Quit()
        {
            if (isPlaying)
            {
                isPlaying = false;
                Engine.RequestQuit();
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static float lastFrame;

        public static float deltaTime { get; private set; }
        /// <summary>
        /// There is no time scale: unscaledDeltaTime always equals deltaTime, while Unity scales
        /// deltaTime by Time.timeScale and caps it at maximumDeltaTime.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedUnscaledDeltaTime => 0.02f;
        public static float realtimeSinceStartup => (float) clock.Elapsed.TotalSeconds;

        internal static void Advance()
        {
            float now = realtimeSinceStartup;
            deltaTime = now - lastFrame;
            lastFrame = now;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public static Vector3 zero => new Vector3();

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    public class HideInInspector : Attribute
    {
    }

    public class SerializeField : Attribute
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // The stand-in has no scene files: it destroys the objects the last scene left (but those kept by
        // DontDestroyOnLoad) and raises sceneLoaded, whose first handler, the host's, builds the new scene.
        public static void LoadScene(string sceneName)
        {
            // Unity loads the scene at the end of the frame; this destroys and rebuilds at once,
            // inside the caller.
            foreach (var gameObject in GameObject.all.Where(g => g.transform.parent == null && !g.keepOnLoad).ToArray())
            {
                Object.Destroy(gameObject);
            }

            sceneLoaded?.Invoke(new Scene {name = sceneName}, LoadSceneMode.Single);
        }
    }
}
