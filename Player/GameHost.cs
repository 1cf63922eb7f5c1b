using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MeldeTia.Player
{
    /// <summary>
    /// What the engine does for the built game: set the screen, put the game scene in the build, boot
    /// (the game's [RuntimeInitializeOnLoadMethod] methods run around the first scene load) and step
    /// frames at 60 per simulated second. The tests start the game through here too.
    /// </summary>
    public static class GameHost
    {
        public const string GameSceneName = "Game";
        public const float FrameStep = 1f / 60f;

        public static void Start()
        {
            EngineHost.Reset();
            Screen.SetResolution(1280, 720, false);
            EngineHost.RegisterScene(GameSceneName, GameScene.Build);
            GameResources.Register();
            EngineHost.Boot(typeof(RoomSystem).Assembly, GameSceneName);
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
                EngineHost.Frame(FrameStep);
        }

        /// <summary>
        /// A UI click: the Button of the active GameObject of that name is pressed, and the frame runs on
        /// (as a click lands in a frame, so the menus it rebuilds have dropped their old buttons after it).
        /// </summary>
        public static void Click(string name)
        {
            Button button = GameObject.Find(name)?.GetComponent<Button>();
            if (button == null) Debug.LogWarning("click: no button '" + name + "'");
            else button.onClick.Invoke();
            RunFrames(1);
        }

        /// <summary>
        /// A UI drag: the pointer goes to that point of the named object's rectangle (x and y from 0 to 1, from
        /// its bottom left; the name may be a parent/child path), the object's press and then its drag handler
        /// are told, as the event system would, and the frame runs on.
        /// </summary>
        public static void Drag(string name, float x, float y)
        {
            RectTransform rect = GameObject.Find(name)?.transform as RectTransform;
            if (rect == null) Debug.LogWarning("drag: no object '" + name + "'");
            else
            {
                Vector2 point = EngineHost.ScreenPoint(rect, new Vector2(x, y));
                Mouse.current.MoveTo(point);
                var pointer = new PointerEventData(EventSystem.current) { position = point };
                rect.GetComponent<IPointerDownHandler>()?.OnPointerDown(pointer);
                rect.GetComponent<IDragHandler>()?.OnDrag(pointer);
            }

            RunFrames(1);
        }
    }
}
