// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes. Plain behaviour so the
// plug-in's code runs here. Handle 0, default(Scene), is the main scene every object starts in;
// CreateScene makes further scenes, each with its own physics scene when asked for Physics3D.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    [Flags]
    public enum LocalPhysicsMode { Physics3D = 2 }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }

    public struct Scene
    {
        internal Scene(int handle) { this.handle = handle; }
        public int handle { get; }
        public bool isLoaded => SceneManager.Find(handle) != null;
        /// <summary>
        /// Handle 0, which is also default(Scene), counts as valid and loaded in this stub. In
        /// Unity, a default Scene is not valid.
        /// </summary>
        public bool IsValid() => SceneManager.Find(handle) != null;
    }

    public static class SceneManager
    {
        internal class Entry { public string Name; public bool OwnPhysics; public readonly List<GameObject> Roots = new List<GameObject>(); }
        static readonly Dictionary<int, Entry> scenes = new Dictionary<int, Entry>();
        static readonly Entry main = new Entry { Name = "Main" };
        static int nextHandle = 1;

        static SceneManager() { Engine.Resetting += () => scenes.Clear(); }

        internal static Entry Find(int handle) => handle == 0 ? main : scenes.TryGetValue(handle, out var e) ? e : null;
        internal static int PhysicsHandle(Scene scene) => Find(scene.handle) is Entry e && e.OwnPhysics ? scene.handle : 0;
        internal static bool IsPhysicsHandle(int handle) => handle == 0 || (Find(handle)?.OwnPhysics ?? false);

        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            if (string.IsNullOrEmpty(sceneName)) throw new ArgumentException("A scene needs a name.");
            if (main.Name == sceneName || scenes.Values.Any(s => s.Name == sceneName)) throw new ArgumentException("A scene named '" + sceneName + "' already exists.");
            var handle = nextHandle++;
            scenes[handle] = new Entry { Name = sceneName, OwnPhysics = (parameters.localPhysicsMode & LocalPhysicsMode.Physics3D) != 0 };
            return new Scene(handle);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!go) throw new ArgumentException("The GameObject is null or destroyed.");
            if (go.transform.parent) throw new ArgumentException("Only root GameObjects can be moved to a scene.");
            var entry = Find(scene.handle) ?? throw new ArgumentException("The scene is not valid or not loaded.");
            Find(go.sceneValue.handle)?.Roots.Remove(go);
            go.sceneValue = scene;
            if (scene.handle != 0) entry.Roots.Add(go);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (scene.handle == 0 || !scenes.TryGetValue(scene.handle, out var entry)) throw new ArgumentException("Scene to unload is invalid.");
            scenes.Remove(scene.handle);
            foreach (var go in entry.Roots) if (go && go.sceneValue.handle == scene.handle) Object.Destroy(go);
            // The operation is finished before it is returned. In Unity, an unload completes in a
            // later frame.
            var op = new AsyncOperation();
            op.Finish();
            return op;
        }
    }
}
