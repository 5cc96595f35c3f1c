// Stand-in for Unity's scene manager (UnityEngine.SceneManagement): not Unity. A scene is built by
// the builder that the start puts in its table under the scene's name.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        public static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static string active, next, loading;
        static AsyncOperation operation;

        public static Scene GetActiveScene() => new Scene { name = active };

        // The scene loads at the end of the frame.
        public static void LoadScene(string sceneName) => next = sceneName;

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            loading = sceneName;
            return operation = new AsyncOperation();
        }

        // Called by the host loop at the end of each frame: the scene to load now, if any.
        internal static string Next()
        {
            if (operation != null && operation.progress >= 0.9f)
            {
                operation.isDone = true;
                operation = null;
                next = loading;
            }
            else if (operation != null) operation.progress = Math.Min(0.9f, operation.progress + 0.3f);
            string name = next;
            next = null;
            return name;
        }

        internal static void Build(string sceneName)
        {
            active = sceneName;
            builders[sceneName]();
        }
    }
}
