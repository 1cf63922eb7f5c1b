// Stand-in for the Unity engine, written for this project: what the host program calls to run the
// game as the engine would: scenes and resources in the build, boot, and one frame at a time.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static void RegisterScene(string sceneName, Action build) => SceneManager.Register(sceneName, build);

        /// <summary>What Resources.Load returns for the path; a GameObject here is a prefab.</summary>
        public static void RegisterResource(string path, Object asset) => Resources.Register(path, asset);

        /// <summary>A compute shader asset for the scene to reference, blank as every shader here is.</summary>
        public static ComputeShader ComputeShaderAsset(string name) => new ComputeShader { name = name };

        /// <summary>
        /// Where a point of the rectangle lies on the screen, given from its bottom left in fractions of its
        /// size (every canvas here is a screen-space overlay, whose world units are pixels).
        /// </summary>
        public static Vector2 ScreenPoint(RectTransform rect, Vector2 fraction)
        {
            rect.Sync();
            Rect area = rect.Rectangle;
            Vector3 world = rect.TransformPoint(new Vector3(area.x + area.width * fraction.x, area.y + area.height * fraction.y, 0f));
            return new Vector2(world.x, world.y);
        }

        /// <summary>Tears the world down: every object, coroutines, time and device state.</summary>
        public static void Reset()
        {
            Runtime.ClearScene(true);
            SceneManager.Reset();
            Time.Reset();
            InputState.Reset();
        }

        /// <summary>
        /// Runs the game assembly's [RuntimeInitializeOnLoadMethod] methods around the first scene's
        /// load, in the engine's order.
        /// </summary>
        public static void Boot(Assembly game, string firstScene)
        {
            var methods = new List<(MethodInfo method, RuntimeInitializeLoadType when)>();
            foreach (Type type in game.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute != null) methods.Add((method, attribute.loadType));
                }
            }

            void Run(RuntimeInitializeLoadType when)
            {
                foreach ((MethodInfo method, RuntimeInitializeLoadType at) in methods)
                {
                    if (at == when) method.Invoke(null, null);
                }
            }

            Run(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.Load(firstScene);
            Run(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>One frame: input, Start, Update, coroutines, LateUpdate, destruction, camera rendering.</summary>
        public static void Frame(float deltaTime) => Runtime.Frame(deltaTime);
    }
}
