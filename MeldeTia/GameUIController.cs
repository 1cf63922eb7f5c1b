/*
 * Builds a stack of three menu strips at runtime above an existing bottom bar and drives the
 * game's editing tools from them. A mode button in the bar opens a category's tool strip. Picking
 * a tool activates a scene tool controller, fills a type strip from that controller's catalog and
 * fills an options strip with its settings. Awake must copy the style from the existing bar before
 * any strip or button is created, because every created element takes those colours and that font.
 * The open category, the selected tool, the paint HSV values and the pick button are shared across
 * the handlers. Update compares the build controller's pick state with the previous frame to
 * recolour the pick button and rebuild the options after a colour is picked.
 */
using System;
using System.Collections.Generic;
using MeldeTia.GameArea;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MeldeTia
{
    [RequireComponent(typeof(Canvas))]
    public class GameUIController : MonoBehaviour
    {
        /// <summary>
        /// Strips stack upward from the top of the bottom bar. With this 55 fallback, the submenu
        /// sits at y 55, the type menu at 55+46=101 and the options strip at 101+40=141.
        /// </summary>
        const float BarHeightFallback = 55f;
        const float SubmenuHeight = 46f;
        const float TypeMenuHeight = 40f;
        const float OptionsHeight = 60f;
        
        /// <summary>
        /// These are defaults for when CacheStyle finds no matching scene elements; otherwise
        /// CacheStyle overwrites them from the existing bar.
        /// </summary>
        TMP_FontAsset _font;
        float _fontSize = 18f;
        Color _accent = new Color(0.8392157f, 0.6392157f, 0.2901961f, 1f);
        Color _accentActive = new Color(0.96f, 0.78f, 0.42f, 1f);
        Color _panelBg = new Color(0.105882354f, 0.11372549f, 0.14509805f, 0.92f);
        Color _labelColor = Color.white;

       /// <summary>
       /// Each pair is a full-width background strip and its centred Row child. Only the Row is
       /// cleared and refilled with controls.
       /// </summary>
       RectTransform _submenu, _submenuRow;
       RectTransform _typeMenu, _typeMenuRow;
       RectTransform _optionsMenu, _optionsMenuRow;
       /// <summary>
       /// Entries follow the open category's Tools list by position, which PopulateSubmenu relies
       /// on when it selects the default tool.
       /// </summary>
       readonly List<Button> _toolButtons = new List<Button>();
       readonly List<Button> _typeButtons = new List<Button>();

       /// <summary>
       /// Activate runs when the tool is selected. Types, when set, supplies the type strip's
       /// entries. Options, when set, fills the options row.
       /// </summary>
       class Tool
       {
           public string Label;
           public Action Activate;
           public Func<TypeList> Types;
           public Action<RectTransform> Options;
       }
       /// <summary>
       /// Current and Select use catalog indices, not positions in Options, because hidden entries
       /// leave gaps.
       /// </summary>
       struct TypeList
       {
           public List<TypeOption> Options;
           public int Current;
           public Action<int> Select;
       }
       struct TypeOption
       {
           public string Label;
           public int Index;
       }
       /// <summary>
       /// Default is the position in Tools that is selected whenever the category opens.
       /// </summary>
       class Category
       {
           public string Name;
           public Button ModeButton;
           public Image ModeImage;
           public List<Tool> Tools;
           public int Default;
       }

       readonly List<Category> _categories = new List<Category>();
       /// <summary>
       /// _open is null while no submenu is shown. _selected is read by Update and by type buttons
       /// to rebuild the options strip.
       /// </summary>
       Category _open;
       Tool _selected;

       float _paintH, _paintS, _paintV;   // current paint color, HSV
       /// <summary>
       /// The swatch and pick button are non-null only while paint options are showing.
       /// _wasPickArmed holds the previous frame's pick state.
       /// </summary>
       Image _paintSwatch;
       Button _pickButton;
       bool _wasPickArmed;

       /// <summary>
       /// These are filled lazily by the lookup methods at the end of the class.
       /// </summary>
       BuildToolController _build;
       PathToolController _paths;
       FoliageToolController _foliage;
       LandUnlockTool _land;

       /// <summary>
       /// Style is cached first so that new controls use it, and strips are built before
       /// CloseSubmenu hides them. The UI therefore starts with only the bottom bar visible and no
       /// mode highlighted.
       /// </summary>
       void Awake()
       {
           CacheStyle();
           BuildStrips();
           DefineCategories();
           CloseSubmenu();
       }

       /// <summary>
       /// Copies font, font size and label colour from the Studio button's text, and the accent
       /// from that button's image.
       /// </summary>
       void CacheStyle()
       {
           var label = transform.Find("BottomBar/Mode_Container/Btn_Studio/Text (TMP)")
               ?.GetComponent<TextMeshProUGUI>();
           if (label != null)
           {
               _font = label.font;
               _fontSize = label.fontSize;
               _labelColor = label.color;
           }

           var button = transform.Find("BottomBar/Mode_Container/Btn_Studio")?.GetComponent<Image>();
           if (button != null)
           {
               _accent = button.color;
           }

           // Moves the accent 35% toward white. For example, the default accent (0.839, 0.639,
           // 0.290) becomes about (0.896, 0.766, 0.539).
           _accentActive = Color.Lerp(_accent, Color.white, 0.35f);

           var panel = transform.Find("BottomBar")?.GetComponent<Image>();
           if (panel != null)
           {
               // Keeps the bar's RGB but forces alpha to 0.92 for every strip.
               var c = panel.color;
               c.a = 0.92f;
               _panelBg = c;
           }
       }

       void BuildStrips()
       {
           // The fallback is used when BottomBar is missing or is not a RectTransform.
           float barHeight = (transform.Find("BottomBar") as RectTransform)?.sizeDelta.y ?? BarHeightFallback;

           _submenu = CreateStrip("Submenu_Bar", barHeight, SubmenuHeight, out _submenuRow);
           _typeMenu = CreateStrip("TypeMenu_Bar", barHeight + SubmenuHeight, TypeMenuHeight, out _typeMenuRow);
           _optionsMenu = CreateStrip("OptionsMenu_Bar", barHeight + SubmenuHeight + TypeMenuHeight, OptionsHeight, out _optionsMenuRow);
       }

       /// <summary>
       /// Returns early unless paint options are showing, since the pick button only exists then.
       /// </summary>
       void Update()
       {
           if (_pickButton == null) return;
           var build = Build();
           bool armed = build != null && build.PickArmed;

           var img = _pickButton.GetComponent<Image>();
           if (img != null) img.color = armed ? _accentActive : _accent;

           // When the pick just disarmed (a colour was picked) rebuild the panel so the
           // new colour shows up on the wheel + sliders.
           if (_wasPickArmed && !armed && _selected != null)
           {
               RefreshOptionsMenu(_selected);
           }

           // Records this frame's state so the next frame can detect the armed-to-disarmed edge.
           _wasPickArmed = build != null && build.PickArmed;
       }

       /// <summary>
       /// The strip is anchored to the parent's bottom edge across its full width. Its pivot is at
       /// the bottom, so yOffset is the distance from the bottom. A sizeDelta x of 0 means exactly
       /// the parent's width.
       /// </summary>
       RectTransform CreateStrip(string name, float yOffset, float height, out RectTransform row)
       {
           var strip = new GameObject(name, typeof(RectTransform), typeof(Image));
           var rt = strip.GetComponent<RectTransform>();
           rt.SetParent(transform, false);
           rt.anchorMin = new Vector2(0f, 0f);
           rt.anchorMax = new Vector2(1f, 0f);
           rt.pivot = new Vector2(0.5f, 0f);
           rt.anchoredPosition = new Vector2(0f, yOffset);
           rt.sizeDelta = new Vector2(0f, height);
           strip.GetComponent<Image>().color = _panelBg;

           // The row is anchored at the horizontal centre and at full height. The fitter sizes its
           // width to its children, so the controls stay centred however many there are.
           var rowGo = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
           row = rowGo.GetComponent<RectTransform>();
           row.SetParent(rt, false);
           row.anchorMin = new Vector2(0.5f, 0f);
           row.anchorMax = new Vector2(0.5f, 1f);
           row.pivot = new Vector2(0.5f, 0.5f);
           row.anchoredPosition = Vector2.zero;

           var layout = rowGo.GetComponent<HorizontalLayoutGroup>();
           layout.childAlignment = TextAnchor.MiddleCenter;
           layout.spacing = 6f;
           layout.padding = new RectOffset(8, 8, 6, 6);
           // Child control is on so each child's LayoutElement preferred size decides its size,
           // without stretching.
           layout.childControlWidth = true;
           layout.childControlHeight = true;
           layout.childForceExpandWidth = false;
           layout.childForceExpandHeight = false;

           var fitter = rowGo.GetComponent<ContentSizeFitter>();
           fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
           fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;

           return rt;
       }

       /// <summary>
       /// Each button gets the accent colour, a LayoutElement that sets its size, and a stretched
       /// TMP label 4 points smaller than the cached size, but never below 12.
       /// </summary>
       Button CreateButton(RectTransform parent, string label, float height, Action onClick)
       {
           var btn = new GameObject("Btn_" + label, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
           var rt = btn.GetComponent<RectTransform>();
           rt.SetParent(parent, false);

           var img = btn.GetComponent<Image>();
           img.color = _accent;

           var b = btn.GetComponent<Button>();
           b.targetGraphic = img;

           var le = btn.GetComponent<LayoutElement>();
           le.minHeight = height;
           le.preferredHeight = height;
           // Width grows with label length. "Buy Land" (8 chars) gives 8*8+20=84, "Del" gives 44
           // and is clamped up to 52, and widths stop at 220.
           le.preferredWidth = Mathf.Clamp(label.Length * 8f + 20f, 52f, 220f);

           var textGo = new GameObject("Text (TMP)", typeof(RectTransform), typeof(TextMeshProUGUI));
           var trt = textGo.GetComponent<RectTransform>();
           trt.SetParent(rt, false);
           trt.anchorMin = Vector2.zero;
           trt.anchorMax = Vector2.one;
           trt.offsetMin = Vector2.zero;
           trt.offsetMax = Vector2.zero;

           var tmp = textGo.GetComponent<TextMeshProUGUI>();
           if (_font != null) tmp.font = _font;
           tmp.fontSize = Mathf.Max(12f, _fontSize - 4f);
           tmp.color = _labelColor;
           tmp.alignment = TextAlignmentOptions.Center;
           tmp.text = label;

           // onClick is invoked without a null check, so every caller must pass a delegate.
           b.onClick.AddListener(() => onClick());
           return b;
       }

       /// <summary>
       /// Assembles a Slider from plain objects: a 52-wide label, then a 120×16 slider with
       /// background, fill and handle children wired into the Slider component.
       /// </summary>
       Slider CreateSlider(RectTransform row, string label, float min, float max, float value, Action<float> onChange)
        {
            var go = new GameObject("Opt_" + label, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(row, false);

            var hl = go.GetComponent<HorizontalLayoutGroup>();
            hl.spacing = 6f;
            hl.childAlignment = TextAnchor.MiddleLeft;
            hl.childControlWidth = hl.childControlHeight = true;
            hl.childForceExpandWidth = hl.childForceExpandHeight = false;

            var le = go.GetComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = 30f;

            AddLabel(rt, label, 52f);

            var sliderGo = new GameObject("Slider", typeof(RectTransform), typeof(Slider), typeof(LayoutElement));
            var srt = sliderGo.GetComponent<RectTransform>();
            srt.SetParent(rt, false);
            var sle = sliderGo.GetComponent<LayoutElement>();
            sle.preferredWidth = sle.minWidth = 120f;
            sle.preferredHeight = sle.minHeight = 16f;

            var background = CreateUiImage("Background", srt, new Color(0f, 0f, 0f, 0.45f));
            // CreateUiImage turns raycasts off, so this is switched back on for the background,
            // letting clicks on the track reach the slider.
            background.raycastTarget = true;
            StretchFull(background.rectTransform);

            var fillArea = CreateRect("Fill Area", srt);
            StretchFull(fillArea);
            fillArea.offsetMin = new Vector2(2f, 0f);
            fillArea.offsetMax = new Vector2(-2f, 0f);

            var fill = CreateUiImage("Fill", fillArea, _accent);
            StretchFull(fill.rectTransform);

            var handleArea = CreateRect("Handle Slide Area", srt);
            StretchFull(handleArea);
            handleArea.offsetMin = new Vector2(5f, 0f);
            handleArea.offsetMax = new Vector2(-5f, 0f);

            var handle = CreateUiImage("Handle", handleArea, Color.white);
            handle.rectTransform.sizeDelta = new Vector2(10f, 0f);

            var slider = sliderGo.GetComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            // Setting the value without notifying keeps construction from calling onChange.
            // Building paint options therefore does not write the colour back.
            slider.SetValueWithoutNotify(value);
            slider.onValueChanged.AddListener(v => onChange(v));
            return slider;
        }

        /// <summary>
        /// The on/off state lives only in this closure, starting at initial. The placeholder ":
        /// Off" text is corrected right away by SetToggleVisual.
        /// </summary>
        void CreateToggle(RectTransform row, string label, bool initial, Action<bool> onChange)
        {
            bool state = initial;
            // Declared before assignment so the click lambda can capture it. It is set once
            // CreateButton returns, before any click can happen.
            Button btn = null;
            btn = CreateButton(row, label + ": Off", 28f, () =>
            {
                state = !state;
                onChange(state);
                SetToggleVisual(btn, label, state);
            });
            SetToggleVisual(btn, label, state);
        }

        /// <summary>
        /// The label shows the state as a suffix, and the button uses the active accent while on.
        /// </summary>
        void SetToggleVisual(Button btn, string label, bool on)
        {
            var tmp = btn.GetComponentInChildren<TextMeshProUGUI>();
            if (tmp != null) tmp.text = label + (on ? ": On" : ": Off");
            var img = btn.GetComponent<Image>();
            if (img != null) img.color = on ? _accentActive : _accent;
        }

        /// <summary>
        /// A fixed 34×30 colour block. Raycasts are off so it never swallows clicks.
        /// </summary>
        Image CreateSwatch(RectTransform row, Color color)
        {
            var go = new GameObject("Swatch", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.GetComponent<RectTransform>().SetParent(row, false);
            var le = go.GetComponent<LayoutElement>();
            le.preferredWidth = le.minWidth = 34f;
            le.preferredHeight = le.minHeight = 30f;
            var img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// The label is fixed-width and 6 points smaller than the cached font size, but never below
        /// 11.
        /// </summary>
        void AddLabel(RectTransform parent, string text, float width)
        {
            var go = new GameObject("Lbl", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
            go.GetComponent<RectTransform>().SetParent(parent, false);
            var le = go.GetComponent<LayoutElement>();
            le.preferredWidth = le.minWidth = width;

            var tmp = go.GetComponent<TextMeshProUGUI>();
            if (_font != null) tmp.font = _font;
            tmp.fontSize = Mathf.Max(11f, _fontSize - 6f);
            tmp.color = _labelColor;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.text = text;
        }

        static RectTransform CreateRect(string name, RectTransform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Raycasts are off by default; callers that need input turn them back on.
        /// </summary>
        static Image CreateUiImage(string name, RectTransform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Fills the parent exactly; callers may then inset the offsets.
        /// </summary>
        static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

       // Studio > Paths > Buildings > Objects
       void DefineCategories()
       {
           // Each tool's Activate switches the scene controllers. The Types and Options method
           // groups are only stored here and are called each time the tool is selected.
           string name = "Studio";
           string buttonName = "Btn_Studio";
           List<Tool> tools = new List<Tool>
           {
               new Tool { Label = "Buy Land", Activate = () => { StandDown(); Land()?.SetActive(true); } },
               new Tool { Label = "Plant", Activate = () => EnterFoliage(FoliageToolController.FoliageMode.Place), Types = FoliageTypes },
               new Tool { Label = "Scatter", Activate = () => EnterFoliage(FoliageToolController.FoliageMode.Scatter), Types = FoliageTypes },
               new Tool { Label = "Remove", Activate = () => EnterFoliage(FoliageToolController.FoliageMode.Erase) },
               new Tool { Label = "Edit", Activate = () => EnterFoliage(FoliageToolController.FoliageMode.Edit) },
           };
           // AddCategory keeps call order, so _categories follows the order Studio, Paths,
           // Buildings, Objects.
           AddCategory(name, buttonName, tools);

           name = "Paths";
           buttonName = "Btn_Paths";
           tools = new List<Tool>
           {
               new Tool { Label = "Draw", Activate = () => EnterPaths(PathToolController.PathMode.PlacePath), Types = PathTypes, Options = BuildPathOptions },
               new Tool { Label = "Edit", Activate = () => EnterPaths(PathToolController.PathMode.EditNode), Types = PathTypes },
               new Tool { Label = "Delete", Activate = () => EnterPaths(PathToolController.PathMode.Delete)},
               new Tool { Label = "Del Segment", Activate = () => EnterPaths(PathToolController.PathMode.DeleteSegment) },
           };
           AddCategory(name, buttonName, tools);

           name = "Buildings";
           buttonName = "Btn_Building";
           tools = new List<Tool>
           {
               new Tool { Label = "New", Activate = () => { StandDown(); Build()?.NewBuilding(); } },
               new Tool { Label = "Wall", Activate = () => EnterBuild(0) },
               new Tool { Label = "Room", Activate = () => EnterBuild(1) },
               new Tool { Label = "Opening", Activate = () => EnterBuild(6), Types = OpeningTypes },
               new Tool { Label = "Stair", Activate = () => EnterBuild(8) },
               new Tool { Label = "Move Wall", Activate = () => EnterBuild(4) },
               new Tool { Label = "Delete Wall", Activate = () => EnterBuild(2) },
               new Tool { Label = "Paint Wall", Activate = () => EnterBuild(11), Types = SurfaceTypes, Options = BuildPaintOptions },
               new Tool { Label = "Paint Floor", Activate = () => EnterBuild(12), Types = SurfaceTypes, Options = BuildPaintOptions },
               new Tool { Label = "Cut Hole", Activate = () => EnterBuild(14) },
           };
           // Default 1 makes Wall the first selected tool when Buildings opens, so opening it does
           // not run New.
           AddCategory(name, buttonName, tools, 1);

           name = "Objects";
           buttonName = "Btn_Objects";
           tools = new List<Tool>
           {
               new Tool { Label = "Place", Activate = () => EnterBuild(9), Types = ObjectTypes },
               new Tool { Label = "Delete", Activate = () => EnterBuild(10) },
           };
           AddCategory(name, buttonName, tools);
       }

       /// <summary>
       /// If the mode button is missing, the category is still registered but no click can open it.
       /// </summary>
       void AddCategory(string name, string buttonName, List<Tool> tools, int defaultTool = 0)
       {
           var cat = new Category { Name = name, Tools = tools, Default = defaultTool };

           var modeTransform = transform.Find("BottomBar/Mode_Container/" + buttonName);
           if (modeTransform != null)
           {
               cat.ModeButton = modeTransform.GetComponent<Button>();
               cat.ModeImage = modeTransform.GetComponent<Image>();
               if (cat.ModeButton != null)
               {
                   // The lambda captures this Category instance, so a repeat click on the same
                   // mode button toggles it closed.
                   cat.ModeButton.onClick.AddListener(() => ToggleCategory(cat));
               }
           }
           else
           {
               Debug.LogWarning("GameUIController: mode button '" + buttonName + "' not found under BottomBar/Mode_Container.");
           }

           _categories.Add(cat);
       }

       void ToggleCategory(Category cat)
       {
           if (_open == cat)
           {
               CloseSubmenu();
           }
           else
           {
               OpenCategory(cat);
           }
       }

       /// <summary>
       /// StandDown comes before the default tool is selected, so the earlier tool is switched off
       /// before the new one is activated. _open is set first so HighlightMode marks the right
       /// button.
       /// </summary>
       void OpenCategory(Category cat)
       {
           _open = cat;
           StandDown();
           PopulateSubmenu(cat);
           HighlightMode();
           _submenu.gameObject.SetActive(true);
       }

       /// <summary>
       /// Clears the selection, deactivates every tool and hides all three strips.
       /// </summary>
       void CloseSubmenu()
       {
           _open = null;
           _selected = null;
           StandDown();
           if (_submenu != null) _submenu.gameObject.SetActive(false);
           HideTypeMenu();
           HideOptionsMenu();
           HighlightMode();
       }

       /// <summary>
       /// Destroy is deferred to the end of the frame, but the lists are cleared at once, so only
       /// the new buttons are tracked and highlighted.
       /// </summary>
       void PopulateSubmenu(Category cat)
       {
           ClearChildren(_submenuRow);
           _toolButtons.Clear();

            for (int i = 0; i < cat.Tools.Count; i++)
            {
                var tool = cat.Tools[i];
                // Assigned after CreateButton returns; the click handler reads it later to
                // highlight its own button.
                Button captured = null;
                Button btn = CreateButton(_submenuRow, tool.Label, 30f, () => SelectTool(tool, captured));
                captured = btn;
                _toolButtons.Add(btn);
            }

            // The default is clamped into range, e.g. Default 5 with 2 tools gives 1. With no
            // tools the result is -1, and the check below prevents its use.
            int index = Mathf.Clamp(cat.Default, 0, _toolButtons.Count - 1);
            if (_toolButtons.Count > 0)
            {
                SelectTool(cat.Tools[index], _toolButtons[index]);
            }
       }

       /// <summary>
       /// _selected is set before anything else because type buttons and Update read it. The
       /// options strip is built last, after the type strip may have changed the selection.
       /// </summary>
       void SelectTool(Tool tool, Button button)
       {
           _selected = tool;
           tool.Activate?.Invoke();
           HighlightTool(button);
           RefreshTypeMenu(tool);
           RefreshOptionsMenu(tool);
       }

        void RefreshTypeMenu(Tool tool)
        {
            ClearChildren(_typeMenuRow);
            _typeButtons.Clear();

            // Tools without Types get a default list with null Options, which hides the strip.
            TypeList tl = tool.Types != null ? tool.Types() : default(TypeList);
            if (tl.Options == null || tl.Options.Count == 0) { HideTypeMenu(); return; }
            
            Button selectedButton = null;
            foreach (var option in tl.Options)
            {
                // Per-iteration copies keep each button's handler bound to its own option.
                var opt = option;
                var cb = tl.Select;
                Button captured = null;
                // A type click applies the catalog index, moves the highlight and rebuilds
                // options, since paint and path settings depend on the chosen type.
                Button btn = CreateButton(_typeMenuRow, opt.Label, 26f, () =>
                {
                    cb?.Invoke(opt.Index);
                    HighlightSelected(_typeButtons, captured);
                    RefreshOptionsMenu(_selected);
                });
                captured = btn;
                _typeButtons.Add(btn);
                if (opt.Index == tl.Current) selectedButton = btn;
            }

            
            if (selectedButton == null)                             // current index isn't present
            {
                // When Current is hidden or out of range, the first visible entry is applied. For
                // example, if catalog 0 is editor-only and the list starts at Index 1, Select(1)
                // runs.
                tl.Select?.Invoke(tl.Options[0].Index);
                selectedButton = _typeButtons[0];
            }
            HighlightSelected(_typeButtons, selectedButton);
            _typeMenu.gameObject.SetActive(true);
        }

        void HideTypeMenu()
        {
            if (_typeMenu != null) _typeMenu.gameObject.SetActive(false);
            ClearChildren(_typeMenuRow);
            _typeButtons.Clear();
        }

        /// <summary>
        /// The stale pick button and swatch references are dropped, and pick is disarmed before
        /// rebuilding, so a pick started under the old panel ends here.
        /// </summary>
        void RefreshOptionsMenu(Tool tool)
        {
            ClearChildren(_optionsMenuRow);
            _pickButton = null;
            _paintSwatch = null;
            Build()?.SetPickArmed(false);

            if (tool == null || tool.Options == null) { HideOptionsMenu(); return; }

            // The callback may set _pickButton and _paintSwatch, which Update and ApplyPaintColor
            // then use.
            tool.Options(_optionsMenuRow);
            if (_optionsMenu != null) _optionsMenu.gameObject.SetActive(true);
        }

        void HideOptionsMenu()
        {
            if (_optionsMenu != null) _optionsMenu.gameObject.SetActive(false);
            ClearChildren(_optionsMenuRow);
            _pickButton = null;
            _paintSwatch = null;
        }

        /// <summary>
        /// The current paint colour is split into HSV fields so the wheel and sliders start from
        /// it. Each control changes one component, and ApplyPaintColor puts them back together.
        /// </summary>
        void BuildPaintOptions(RectTransform row)
        {
            var build = Build();
            if (build == null) return;

            // Pick only flips the controller flag. Update recolours this button and rebuilds the
            // panel once a pick completes.
            _pickButton = CreateButton(row, "Pick", 28f, () =>
            {
                var b = Build();
                if (b != null) b.PickArmed = !b.PickArmed;
            });
            
            Color.RGBToHSV(build.PaintColor, out _paintH, out _paintS, out _paintV);

            var wheel = ColorWheelControl.Build(row, 48f, h => { _paintH = h; ApplyPaintColor(); });
            wheel.SetHue(_paintH, false);

            CreateSlider(row, "Sat", 0f, 1f, _paintS, v => { _paintS = v; ApplyPaintColor(); });
            CreateSlider(row, "Val", 0f, 1f, _paintV, v => { _paintV = v; ApplyPaintColor(); });

            _paintSwatch = CreateSwatch(row, build.PaintColor);
        }

       /// <summary>
       /// Each component is clamped to 0..1 before conversion. For example, H 0, S 1, V 1 gives
       /// pure red (1,0,0), which goes to both the controller and the swatch.
       /// </summary>
       void ApplyPaintColor()
       {
           var build = Build();
           if (build == null) return;
           var c = Color.HSVToRGB(Mathf.Clamp01(_paintH), Mathf.Clamp01(_paintS), Mathf.Clamp01(_paintV));
           build.PaintColor = c;
           if (_paintSwatch != null) _paintSwatch.color = c;
        }

        /// <summary>
        /// Controls show the values at build time. Each callback looks up the controller again
        /// instead of holding the one found here.
        /// </summary>
        void BuildPathOptions(RectTransform row)
        {
            var pathTool = Paths();
            if (pathTool == null) return;

            CreateToggle(row, "Angle Lock", pathTool.AngleSnap, on => { var p = Paths(); if (p != null) p.SetAngleSnap(on); });
            CreateSlider(row, "Angle", 1f, 90f, pathTool.AngleStep, v => { var p = Paths(); if (p != null) p.AngleStep = v; });

            // A width of 0 or less falls back to the type's width. For example, CurrentWidth 0
            // with a type width of 3 starts the slider at 3, within its 0.5–20 range.
            float currentWidth = pathTool.CurrentWidth > 0f ? pathTool.CurrentWidth : pathTool.CurrentTypeWidth();
            CreateSlider(row, "Size", 0.5f, 20f, currentWidth, v => { var p = Paths(); if (p != null) p.CurrentWidth = v; });
        }

        TypeList PathTypes()
        {
            // The count is 0 when the catalog is missing, so the per-index lambdas never run
            // against a null catalog.
            var pc = Paths()?.Catalog;

            return new TypeList
            {
                Options = Options(pc != null ? pc.Count : 0, i => pc.Get(i)?.editorOnly ?? false, i => pc.Get(i)?.displayName, "Path"),
                Current = Paths()?.SelectedType ?? 0,
                Select = i => Paths()?.SetSelectedType(i),
            };
        }

        TypeList FoliageTypes()
        {
            var fc = Foliage()?.Catalog;

            return new TypeList
            {
                Options = Options(fc != null ? fc.Count : 0, i => fc.Get(i)?.editorOnly ?? false, i => fc.Get(i)?.displayName, "Type"),
                Current = Foliage()?.SelectedType ?? 0,
                Select = i => Foliage()?.SetSelectedType(i),
            };
        }

       /// <summary>
       /// The controller found now is captured by Select, so later selections go to the same
       /// instance.
       /// </summary>
       TypeList ObjectTypes()
       {
           var build = Build();
           var pc = build?.PlaceableCatalog;
           return new TypeList
           {
               Options = Options(pc != null ? pc.Count : 0, i => pc.Get(i)?.editorOnly ?? false, i => pc.Get(i)?.displayName, "Object"),
               Current = build != null ? build.SelectedObjectIndex : 0,
               Select = i => { if (build != null) build.SelectedObjectIndex = i; },
           };
       }

       TypeList OpeningTypes()
       {
           var build = Build();
           var oc = build?.OpeningCatalog;
           return new TypeList
           {
               Options = Options(oc != null ? oc.Count : 0, i => oc.Get(i)?.editorOnly ?? false, i => oc.Get(i)?.displayName, "Opening"),
               Current = build != null ? build.SelectedOpeningIndex : 0,
               Select = i => { if (build != null) build.SelectedOpeningIndex = i; },
           };
       }

       TypeList SurfaceTypes()
       {
           var build = Build();
           var sc = build?.SurfaceCatalog;
           return new TypeList
           {
               Options = Options(sc != null ? sc.Count : 0, i => sc.Get(i)?.editorOnly ?? false, i => sc.Get(i)?.displayName, "Style"),
               Current = build != null ? build.PaintStyleIndex : 0,
               Select = i => { if (build != null) build.PaintStyleIndex = i; },
           };
       }

       /// <summary>
       /// Index keeps the catalog position. Fallback labels are 1-based, e.g. an unnamed entry at
       /// index 2 with fallback "Path" becomes "Path 3". Null names take the fallback as well.
       /// </summary>
       static List<TypeOption> Options(int count, Func<int, bool> editorOnly, Func<int, string> nameOf, string fallback)
       {
           var list = new List<TypeOption>();
           for (int i = 0; i < count; i++)
           {
               if (editorOnly(i)) continue;
               string name = nameOf(i);
               list.Add(new TypeOption { Index = i, Label = string.IsNullOrEmpty(name) ? string.Format("{0} {1}", fallback, i + 1) : name });
           }
           return list;
       }

       void HighlightTool(Button active)
       {
           HighlightSelected(_toolButtons, active);
       }

       /// <summary>
       /// Passing null as active returns every button to the plain accent.
       /// </summary>
       void HighlightSelected(List<Button> buttons, Button active)
       {
           foreach (var b in buttons)
           {
               var img = b.GetComponent<Image>();
               if (img != null) img.color = (b == active) ? _accentActive : _accent;
           }
       }

       /// <summary>
       /// Only the open category's mode button gets the active accent; with _open null, all are
       /// plain.
       /// </summary>
       void HighlightMode()
       {
           foreach (var cat in _categories)
           {
               if (cat.ModeImage != null)
               {
                   cat.ModeImage.color = (cat == _open) ? _accentActive : _accent;
               }
           }
       }

       /// <summary>
       /// Destroy removes children only at frame end, so childCount stays the same while the loop
       /// runs.
       /// </summary>
       static void ClearChildren(RectTransform row)
       {
           if (row == null) return;
           for (int i = row.childCount - 1; i >= 0; i--)
           {
               Destroy(row.GetChild(i).gameObject);
           }
       }

       /// <summary>
       /// The scene is searched only while nothing is cached; Unity's == null also counts a
       /// destroyed controller as missing, so it is looked up again.
       /// </summary>
       BuildToolController Build()
       {
           if (_build == null) _build = FindFirstObjectByType<BuildToolController>();
           return _build;
       }
       PathToolController Paths()
       {
           if (_paths == null) _paths = FindFirstObjectByType<PathToolController>();
           return _paths;
       }
       FoliageToolController Foliage()
       {
           if (_foliage == null) _foliage = FindFirstObjectByType<FoliageToolController>();
           return _foliage;
       }
       LandUnlockTool Land()
       {
           if (_land == null) _land = FindFirstObjectByType<LandUnlockTool>();
           return _land;
       }

       /// <summary>
       /// Deactivates every tool controller, so the controller activated next is the only one
       /// running.
       /// </summary>
       void StandDown()
       {
           Paths()?.SetActive(false);
           Foliage()?.SetActive(false);
           Land()?.SetActive(false);
           Build()?.SetArmed(false);
       }
       /// <summary>
       /// The controller is activated before its mode is set.
       /// </summary>
       void EnterPaths(PathToolController.PathMode mode)
       {
           StandDown();
           var p = Paths();
           if (p != null) { p.SetActive(true); p.SetMode(mode); }
       }
       void EnterFoliage(FoliageToolController.FoliageMode mode)
       {
           StandDown();
           var f = Foliage();
           if (f != null) { f.SetActive(true); f.SetMode(mode); }
       }
       /// <summary>
       /// The index is passed unchanged to the build controller.
       /// </summary>
       void EnterBuild(int toolIndex)
       {
           StandDown();
           Build()?.SetActiveTool(toolIndex);
       }
    }
}
