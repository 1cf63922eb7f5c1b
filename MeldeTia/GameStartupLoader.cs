using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeTia
{
    /// <summary>
    /// Master startup loader. Auto-spawns once before the first scene loads, puts its own
    /// screen overlay up (a top sort-order canvas) and only lets go once the heavy
    /// first-paint work has run BEHIND the cover:
    ///   Boot: loading screen, one rendered frame (the cover is certainly painted).
    ///   Warmup: prewarm the smooth-path mesh cache and let the scene settle for a few
    ///   frames. Then the screen is removed.
    /// Also provides LoadScene(name) which main menu buttons call; that path loads the
    /// scene behind the cover before the warmup.
    /// </summary>
    public sealed class GameStartupLoader : MonoBehaviour
    {
        /// <summary>Minimum time (seconds) the loading screen stays up, so it never just flickers.</summary>
        [Tooltip("Minimum time (seconds) the loading screen stays up, so it never just flickers.")]
        private const float MinShowSeconds = 0.4f;

        /// <summary>Frames to let the scene settle (terrain/grass/meshes) after the prewarm, behind the cover.</summary>
        [Tooltip("Frames to let the scene settle (terrain/grass/meshes) after the prewarm, behind the cover.")]
        private const int SettleFrames = 6;

        /// <summary>Resources path of the loading screen prefab.</summary>
        private const string LoadingPrefabPath = "UI/LoadingUI";

        // ---- runtime state -------------------------------------------------

        private GameObject _screen;      // the loading screen overlay, once it's up
        /// <summary>
        /// Null when the prefab has no TMP_Text or failed to load; SetStatus tolerates that.
        /// </summary>
        private TMP_Text _status;
        /// <summary>Scene to load first (main-menu transitions); empty = boot path.</summary>
        private string _targetScene;

        // ---- auto-spawn ----------------------------------------------------

        /// <summary>Spawn the loader once, before the first scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            // Stays alive for the whole boot flow across the first scene load; destroys itself at
            // the end of Run.
            var go = new GameObject("GameStartupLoader");
            DontDestroyOnLoad(go);
            go.AddComponent<GameStartupLoader>();
        }

        /// <summary>Load <paramref name="sceneName"/> with the loading screen up — used by main-menu and in-game buttons.</summary>
        public static void LoadScene(string sceneName)
        {
            var go = new GameObject("SceneLoader");
            DontDestroyOnLoad(go);
            // Each call creates its own loader and overlay, and nothing stops two transitions
            // running at once.
            var loader = go.AddComponent<GameStartupLoader>();
            // Set before Start runs, since AddComponent defers Start to the next frame, so Start
            // sees the target.
            loader._targetScene = sceneName;
        }

        // ---- flow ----------------------------------------------------------

        /// <summary>Starts the boot flow, or the scene transition when a target scene was set.</summary>
        private void Start()
        {
            StartCoroutine(string.IsNullOrEmpty(_targetScene) ? Run() : RunTransition(_targetScene));
        }

        private IEnumerator Run()
        {
            float startTime = Time.realtimeSinceStartup;

            // ---- put the cover up FIRST, fully rendered, THEN warm up. ----
            ShowScreen("Loading…");
            // Frame waits put the cover on screen before any heavy work, so the work never shows
            // uncovered.
            yield return null;
            yield return new WaitForEndOfFrame();   // cover is certainly on screen now
            yield return null;
            yield return Warmup();
            yield return HoldMinTime(startTime);    // never just flicker through
            HideScreen();
            Destroy(gameObject);
        }

        private IEnumerator RunTransition(string sceneName)
        {
            float startTime = Time.realtimeSinceStartup;

            ShowScreen("Loading…");
            yield return null;
            yield return new WaitForEndOfFrame();

            // LoadSceneAsync returns null for a scene not in the build; the loop then skips
            // straight to warmup with the current scene.
            AsyncOperation op = SceneManager.LoadSceneAsync(sceneName);
            while (op != null && !op.isDone)
            {
                yield return null;
            }

            // Warmup runs after the load so it finds the new scene's PathNetworkRenderer, not the
            // old one.
            yield return Warmup();
            yield return HoldMinTime(startTime);
            HideScreen();
            Destroy(gameObject);
        }

        /// <summary>
        /// Prewarm the smooth-path mesh cache and let the scene settle a few frames, behind the cover.
        /// </summary>
        private IEnumerator Warmup()
        {
            // Path meshes are cached; build them now so the first in-game frame
            // doesn't carve smooth-outline geometry for the whole scene.
            var renderer = FindFirstObjectByType<PathNetworkRenderer>();
            // Scenes without path networks, such as menus, skip the prewarm.
            if (renderer != null)
            {
                // A prewarm failure only logs, so a broken cache can never leave the overlay stuck
                // on screen.
                try
                {
                    renderer.Prewarm();
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[Startup] Path prewarm failed: " + e.Message);
                }
            }

            // Let the scene settle (terrain meshes / grass / first-paint) behind the cover.
            for (int i = 0; i < SettleFrames; i++)
            {
                yield return null;
            }
        }

        /// <summary>Wait until at least MinShowSeconds have passed since startTime, so the overlay is never a flicker.</summary>
        private IEnumerator HoldMinTime(float startTime)
        {
            // Real time, unaffected by timeScale, so a paused game cannot hold the cover up; e.g.
            // 0.15 s of work waits another 0.25 s.
            while (Time.realtimeSinceStartup - startTime < MinShowSeconds)
            {
                yield return null;
            }
        }

        /// <summary>Instantiate the loading screen prefab at the highest sort order.</summary>
        private void ShowScreen(string status)
        {
            GameObject prefab = Resources.Load<GameObject>(LoadingPrefabPath);
            // Without the prefab the flow still runs and ends normally, just with nothing covering
            // the screen.
            if (prefab == null)
            {
                Debug.LogWarning("[Startup] LoadingUI prefab not found at Resources/" + LoadingPrefabPath + ".");
                return;
            }
            _screen = Instantiate(prefab);
            _screen.name = "LoadingUI";
            // Must survive LoadSceneAsync, or the transition's scene swap would destroy the cover
            // mid-load.
            DontDestroyOnLoad(_screen);

            // Highest sort order: the cover always sits above the HUD and the game,
            // so nothing that appears behind it (scene objects, path rebuilds) shows.
            Canvas canvas = _screen.GetComponent<Canvas>();
            if (canvas != null)
            {
                // 32767 is the largest value sortingOrder accepts, so no other canvas can outrank
                // it.
                canvas.sortingOrder = short.MaxValue;
            }

            // Includes inactive children, so a status label hidden in the prefab is still found.
            _status = _screen.GetComponentInChildren<TMP_Text>(true);
            SetStatus(status);
        }

        /// <summary>Update the loading status text on the overlay.</summary>
        private void SetStatus(string status)
        {
            if (_status != null)
            {
                _status.text = status;
            }
        }

        /// <summary>Hide the overlay.</summary>
        private void HideScreen()
        {
            if (_screen != null)
            {
                Destroy(_screen);
            }
        }
    }
}
