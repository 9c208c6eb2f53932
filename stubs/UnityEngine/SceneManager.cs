// Stand-in for Unity: scenes, loaded by name or build index through the builder the host hands in.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal Scene(string name, int buildIndex)
        {
            this.name = name;
            this.buildIndex = buildIndex;
        }

        public string name { get; }
        public int buildIndex { get; }
        public bool isLoaded => name != null && SceneManager.GetActiveScene().name == name;
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        static Scene _active;

        /// <summary>Raised once a loaded scene's objects exist and have run Awake and OnEnable.</summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName);

        public static void LoadScene(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            var names = StandIn.Scenes;
            if (sceneBuildIndex < 0 || sceneBuildIndex >= names.Count)
            {
                Debug.LogError("Cannot load scene: invalid scene build index " + sceneBuildIndex);
                return null;
            }
            return LoadSceneAsync(names[sceneBuildIndex]);
        }

        /// <summary>Loads at the start of the next frame; the operation is done once the scene stands.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            int index = StandIn.Scenes.IndexOf(sceneName);
            if (index < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it is not in the host's scene list.");
                return null;
            }
            var op = new AsyncOperation();
            PlayerLoop.AtNextFrame(() =>
            {
                Load(sceneName, index);
                op.Finish();
            });
            return op;
        }

        /// <summary>Unloads the current scene, builds the new one and announces it.</summary>
        internal static void Load(string sceneName, int index)
        {
            PlayerLoop.DestroyScene();
            _active = new Scene(sceneName, index);
            StandIn.SceneBuilder?.Invoke(sceneName);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
