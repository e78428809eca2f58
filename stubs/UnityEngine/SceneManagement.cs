// Stand-in for the Unity engine: scenes by build index or name; loading one destroys what is not kept and raises sceneLoaded.
using System;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>The scene names by build index; set by the host.</summary>
        internal static string[] buildScenes = new string[0];
        private static Scene active;
        private static Scene? pending;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>Loads at the end of the current frame.</summary>
        public static void LoadScene(int sceneBuildIndex) => pending = Resolve(sceneBuildIndex);

        public static void LoadScene(string sceneName) => pending = Resolve(Array.IndexOf(buildScenes, sceneName));

        private static Scene Resolve(int index)
        {
            if (index < 0 || index >= buildScenes.Length) throw new ArgumentException("Scene is not in the build: " + index);
            return new Scene { name = buildScenes[index], buildIndex = index };
        }

        internal static void LoadNow(string sceneName)
        {
            pending = Resolve(Array.IndexOf(buildScenes, sceneName));
            RunPendingLoad();
        }

        internal static void RunPendingLoad()
        {
            if (pending == null) return;
            Scene scene = pending.Value;
            pending = null;
            Engine.ClearScene(false);
            active = scene;
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            sceneLoaded = null;
            pending = null;
        }
    }
}
