// Stand-in for Unity's engine API: the host's frame loop (Engine) and Time, Debug, Screen, SystemInfo.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Engine
    {
        public static string[] Args = Environment.GetCommandLineArgs();
        public static List<string> GuiTexts = new List<string>();
        internal static readonly List<string> s_clicks = new List<string>();

        public static void Click(string text) { s_clicks.Add(text); }

        public static void Frame(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            MonoBehaviour[] all = Lifecycle.s_behaviours.ToArray();
            foreach (MonoBehaviour mb in all)
            {
                if (Runs(mb) && !mb.m_started)
                {
                    mb.m_started = true;
                    Lifecycle.Call(mb, "Start");
                }
            }
            Pass(all, "Update");
            Pass(all, "LateUpdate");
            GuiTexts.Clear();
            Pass(all, "OnGUI");
        }

        private static bool Runs(MonoBehaviour mb)
        {
            return !mb.m_destroyed && mb.m_awoken && mb.m_enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy;
        }

        private static void Pass(MonoBehaviour[] all, string method)
        {
            foreach (MonoBehaviour mb in all)
            {
                if (Runs(mb) && mb.m_started)
                {
                    if (method == "OnGUI")
                    {
                        GUI.BeginPass();
                    }
                    Lifecycle.Call(mb, method);
                }
            }
        }

        public static void Reset()
        {
            var live = new List<Object>(Object.s_live);
            live.Sort((a, b) => a.m_id.CompareTo(b.m_id));
            foreach (Object o in live)
            {
                if (o is GameObject go && go.transform.parent == null)
                {
                    Object.DestroyImmediate(go);
                }
            }
            foreach (Object o in live)
            {
                Object.DestroyImmediate(o);
            }
            Object.s_live.Clear();
            Lifecycle.s_behaviours.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0f;
            Time.frameCount = 0;
            GuiTexts.Clear();
            s_clicks.Clear();
        }
    }

    /// <summary>
    /// These values advance only through Engine.Frame, by its deltaTime, with no time scale; in
    /// Unity, deltaTime follows timeScale and realtimeSinceStartup follows the wall clock.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { System.Console.Out.WriteLine(message); }
        public static void LogWarning(object message) { System.Console.Out.WriteLine(message); }
        public static void LogException(Exception exception) { System.Console.Error.WriteLine(exception); }
    }

    /// <summary>
    /// The size is always 1920 by 1080 here; Unity reports the actual screen or window size.
    /// </summary>
    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType
        {
            get
            {
                foreach (string a in Engine.Args ?? new string[0])
                {
                    if (string.Equals(a, "-nographics", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase))
                    {
                        return GraphicsDeviceType.Null;
                    }
                }
                return GraphicsDeviceType.Vulkan;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGL2 = 0,
        Direct3D9 = 1,
        Direct3D11 = 2,
        PlayStation3 = 3,
        Null = 4,
        Xbox360 = 6,
        OpenGLES2 = 8,
        OpenGLES3 = 11,
        PlayStationVita = 12,
        PlayStation4 = 13,
        XboxOne = 14,
        PlayStationMobile = 15,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        N3DS = 19,
        Vulkan = 21,
        Switch = 22,
        XboxOneD3D12 = 23
    }
}
