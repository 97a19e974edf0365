/*
 * Adds a clickable clone of the new-character panel's Done button and uses it to give the
 * character a random look. Update builds the button when the panel is first shown, hides it while
 * the Enabled setting is off, and throws it away with all cached references once
 * FejdStartup.instance is gone. CreateButton finds the box around the hair controls, places the
 * clone under it and labels it, and setting or language changes re-run Place and ApplyLabel. A
 * click calls Randomize, which is throttled. It then picks new hair and beard through reflected
 * members, moves the hue sliders, and can also switch the model.
 */
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RandomAppearance
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class RandomAppearancePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "torverel.randomappearance";
        public const string PluginName = "RandomAppearance";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Reflection handles are resolved once when the class loads and are null if a member is
        /// missing. The hair and beard fields and setters are required, and Awake reports them. The
        /// two index getters and GamePadHintField are optional, and the code only skips what they
        /// would add.
        /// </summary>
        private static readonly FieldInfo HairsField = AccessTools.Field(typeof(PlayerCustomizaton), "m_hairs");
        private static readonly FieldInfo BeardsField = AccessTools.Field(typeof(PlayerCustomizaton), "m_beards");
        private static readonly MethodInfo SetHairMethod = AccessTools.Method(typeof(PlayerCustomizaton), "SetHair");
        private static readonly MethodInfo SetBeardMethod = AccessTools.Method(typeof(PlayerCustomizaton), "SetBeard");
        private static readonly MethodInfo HairIndexMethod = AccessTools.Method(typeof(PlayerCustomizaton), "GetHairIndex");
        private static readonly MethodInfo BeardIndexMethod = AccessTools.Method(typeof(PlayerCustomizaton), "GetBeardIndex");
        private static readonly FieldInfo GamePadHintField = AccessTools.Field(typeof(UIGamePad), "m_hint");

        /// <summary>
        /// Spacing in UI units between the appearance box and the button. In the fallback layout it
        /// is the spacing between the Done button and the clone.
        /// </summary>
        private const float Gap = 8f;

        internal static BepInEx.Logging.ManualLogSource Log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _label;
        private static ConfigEntry<float> _offsetX;
        private static ConfigEntry<float> _offsetY;
        private static ConfigEntry<float> _clickInterval;
        private static ConfigEntry<bool> _randomizeGender;

        /// <summary>
        /// The time of the last roll that was accepted, in unscaled seconds, so pausing or changing
        /// the time scale does not affect the throttle.
        /// </summary>
        private static float _lastClick;
        /// <summary>
        /// Cached scene objects. They are shared by the static helpers and cleared together by
        /// Teardown.
        /// </summary>
        private static PlayerCustomizaton _customization;
        private static GameObject _root;
        private static RectTransform _template;
        private static RectTransform _box;

        void Awake()
        {
            Log = Logger;

            _enabled = Config.Bind("General", "Enabled", true,
                "Turns the button off without uninstalling.");
            _label = Config.Bind("Button", "Label", "",
                "Button text. Leave empty to use Aleatório for Brazilian Portuguese or Random for other game languages.");
            _offsetX = Config.Bind("Button", "OffsetX", 0f,
                new ConfigDescription(
                    "Nudge right from the spot under the appearance box, in the game's own UI units.",
                    new AcceptableValueRange<float>(-1000f, 1000f)));
            _offsetY = Config.Bind("Button", "OffsetY", 0f,
                new ConfigDescription(
                    "Nudge up, same units.",
                    new AcceptableValueRange<float>(-1000f, 1000f)));
            _clickInterval = Config.Bind("Randomizing", "MinSecondsBetweenClicks", 0.3f,
                new ConfigDescription(
                    "Shortest gap between two rolls. Humanoid.SetHair destroys and reinstantiates the model attachment, so every roll is a model rebuild, and rebuilds in quick succession make the character visibly flash. Measured on a 4K setup: at 0.2 a held click produced five rebuilds a second, which still flickers. Raise it if that bothers you, lower it if the button feels sluggish. 0 removes the limit.",
                    new AcceptableValueRange<float>(0f, 2f)));
            _randomizeGender = Config.Bind("Randomizing", "RandomizeGender", false,
                "Also flips between male and female. Off by default: sex is usually the one choice someone has already made before reaching for a random look.");

            // These handlers can fire before the button exists. Place and ApplyLabel return early
            // when _root is null, so nothing happens in that case.
            _offsetX.SettingChanged += delegate { Place(); };
            _offsetY.SettingChanged += delegate { Place(); };
            _label.SettingChanged += delegate { ApplyLabel(); };
            Localization.OnLanguageChange += ApplyLabel;

            // Only the four members without which nothing would change are reported. A missing
            // index getter or hint field is tolerated silently.
            if (HairsField == null || BeardsField == null || SetHairMethod == null || SetBeardMethod == null)
                Log.LogError("PlayerCustomizaton members not found (" +
                    (HairsField == null ? "m_hairs " : "") + (BeardsField == null ? "m_beards " : "") +
                    (SetHairMethod == null ? "SetHair " : "") + (SetBeardMethod == null ? "SetBeard " : "") +
                    "). Hair and beard will not randomize.");

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        void OnDestroy()
        {
            Localization.OnLanguageChange -= ApplyLabel;
        }

        void Update()
        {
            FejdStartup fs = FejdStartup.instance;
            // Teardown runs on every frame without a FejdStartup instance. After the first run it
            // only resets fields that are already null.
            if (fs == null)
            {
                Teardown();
                return;
            }

            GameObject panel = fs.m_newCharacterPanel;
            if (panel == null || !panel.activeInHierarchy)
                return;

            // The button is hidden rather than destroyed, so turning Enabled back on shows the
            // same object again.
            if (!_enabled.Value)
            {
                if (_root != null && _root.activeSelf)
                    _root.SetActive(false);
                return;
            }

            // The button is created lazily the first time the panel is active. If creation fails,
            // CreateButton switches Enabled off, and the check above then stops any retry on each
            // frame.
            if (_root == null)
                CreateButton(fs, panel);
            if (_root != null && !_root.activeSelf)
                _root.SetActive(true);
        }

        /// <summary>
        /// Returns the cached component if there is one. Otherwise it searches under the
        /// new-character panel, including inactive children, and then falls back to a scene-wide
        /// search.
        /// </summary>
        private static PlayerCustomizaton Customization()
        {
            if (_customization != null)
                return _customization;

            FejdStartup fs = FejdStartup.instance;
            if (fs != null && fs.m_newCharacterPanel != null)
                _customization = fs.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);

            if (_customization == null)
                _customization = Object.FindAnyObjectByType<PlayerCustomizaton>(FindObjectsInactive.Include);

            return _customization;
        }

        private static void CreateButton(FejdStartup fs, GameObject panel)
        {
            // The Done button is the template so the clone matches the native style. Any button on
            // the panel is used as a second choice.
            Button done = fs.m_csNewCharacterDone;
            if (done == null)
                done = panel.GetComponentInChildren<Button>(true);
            if (done == null)
            {
                Log.LogError("No native button found on the character panel; Random button not created.");
                _enabled.Value = false;
                return;
            }

            _template = done.transform as RectTransform;
            _box = FindAppearanceBox(panel.transform);
            // The clone shares the box's parent, which lets Place turn the box's world corners
            // into the clone's own local coordinates.
            Transform parent = _box != null ? _box.parent : _template.parent;

            _root = Object.Instantiate(done.gameObject, parent, false);
            _root.name = "RandomAppearanceButton";

            // Removes gamepad handling from the clone along with the hint object it points to, so
            // the copy carries no controller binding from the template.
            foreach (UIGamePad gamePad in _root.GetComponentsInChildren<UIGamePad>(true))
            {
                GameObject hint = GamePadHintField != null ? GamePadHintField.GetValue(gamePad) as GameObject : null;
                if (hint != null)
                    Object.Destroy(hint);
                Object.Destroy(gamePad);
            }

            Button button = _root.GetComponent<Button>();
            // A fresh event drops any listeners copied from the template, so a click only
            // randomizes.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(Randomize);
            button.interactable = true;

            // Keeps it out of whatever layout group the panel uses.
            LayoutElement ignore = _root.GetComponent<LayoutElement>();
            if (ignore == null)
                ignore = _root.AddComponent<LayoutElement>();
            ignore.ignoreLayout = true;

            // The label is applied and the button placed before Describe logs the final position
            // and size.
            ApplyLabel();
            Place();
            Describe(done);
        }

        /// <summary>
        /// First walks up from the selected-hair control to the nearest ancestor that also contains
        /// the hair tone slider. From there it climbs toward stop and returns the first
        /// RectTransform that has an Image and covers less than half the screen width. For example,
        /// on a 1920 pixel screen a 600 pixel panel is accepted, but a first Image of 1000 pixels
        /// ends the search and the shared ancestor is used instead.
        /// </summary>
        private static RectTransform FindAppearanceBox(Transform stop)
        {
            PlayerCustomizaton pc = Customization();
            if (pc == null || pc.m_selectedHair == null || pc.m_hairTone == null)
                return null;

            Transform sharedAncestor = null;
            for (Transform t = pc.m_selectedHair.transform; t != null; t = t.parent)
            {
                if (pc.m_hairTone.transform.IsChildOf(t))
                {
                    sharedAncestor = t;
                    break;
                }
            }
            if (sharedAncestor == null)
                return null;

            // Layout is refreshed so that the widths measured below reflect the current frame.
            Canvas.ForceUpdateCanvases();
            for (Transform current = sharedAncestor;
                 current != null && current != stop;
                 current = current.parent)
            {
                RectTransform rt = current as RectTransform;
                if (rt == null || current.GetComponent<Image>() == null)
                    continue;
                if (ScreenWidth(rt) >= Screen.width * 0.5f)
                    break;
                return rt;
            }

            return sharedAncestor as RectTransform;
        }

        /// <summary>
        /// Measures the bottom edge, from corner 0 (bottom-left) to corner 3 (bottom-right), in
        /// screen pixels. Overlay canvases need a null camera for this conversion.
        /// </summary>
        private static float ScreenWidth(RectTransform rt)
        {
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            return RectTransformUtility.WorldToScreenPoint(cam, corners[3]).x -
                   RectTransformUtility.WorldToScreenPoint(cam, corners[0]).x;
        }

        private static void Place()
        {
            if (_root == null || _template == null)
                return;

            RectTransform rt = _root.transform as RectTransform;
            float h = _template.rect.height;

            if (_box == null)
            {
                // Without a box, the button goes one button height plus Gap above the template.
                // With a height of 40, that is 48 units up before the offsets.
                rt.anchoredPosition = _template.anchoredPosition +
                    new Vector2(_offsetX.Value, h + Gap + _offsetY.Value);
                return;
            }

            // Parented to the same object as the appearance box, so local
            // coordinates translate directly. Width and horizontal center are
            // taken from the box's world corners.
            Canvas.ForceUpdateCanvases();
            Vector3[] corners = new Vector3[4];
            _box.GetWorldCorners(corners);
            Transform parent = rt.parent;
            Vector3 left = parent.InverseTransformPoint(corners[0]);
            Vector3 right = parent.InverseTransformPoint(corners[3]);

            // Centred anchors and pivot make localPosition the button's centre. That lets the
            // centre be computed from the box's bottom corners.
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(right.x - left.x, h);
            // The button's top edge sits Gap below the box's bottom edge. For example, a bottom at
            // y = -200 with h = 40 puts the centre at -228 and the top at -208.
            rt.localPosition = new Vector3(
                (left.x + right.x) * 0.5f + _offsetX.Value,
                left.y - Gap - h * 0.5f + _offsetY.Value,
                0f);
        }

        private static void ApplyLabel()
        {
            if (_root == null)
                return;
            string text = _label.Value;
            if (string.IsNullOrEmpty(text))
            {
                // Only an exact ordinal match on the selected language name gives the Portuguese
                // text. A missing Localization instance gives Random.
                string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
                text = string.Equals(language, "Portuguese_Brazilian", System.StringComparison.Ordinal)
                    ? "Aleatório" : "Random";
            }
            // Only the first text component in the clone is changed, including one that is
            // inactive.
            TMP_Text tmp = _root.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null)
                tmp.text = text;
        }

        /// <summary>
        /// Writes a single diagnostic line: the source button, the box path or the fallback, the
        /// final placement, and the names of the siblings.
        /// </summary>
        private static void Describe(Button template)
        {
            RectTransform rt = _root.transform as RectTransform;
            string box = _box != null ? "'" + Path(_box) + "' size " + _box.rect.size : "NOT FOUND (fallback above Done)";
            string siblings = "";
            foreach (Transform sibling in rt.parent)
                siblings += (siblings.Length > 0 ? ", " : "") + sibling.name;
            Log.LogInfo("button cloned from '" + template.name + "', appearance box " + box +
                ", placed at " + (Vector2)rt.localPosition + " size " + rt.sizeDelta + ", siblings [" + siblings + "]");
        }

        /// <summary>
        /// Builds a path from the root down, for example "Canvas &gt; Panel &gt; Box".
        /// </summary>
        private static string Path(Transform t)
        {
            string p = t.name;
            for (Transform up = t.parent; up != null; up = up.parent)
                p = up.name + " > " + p;
            return p;
        }

        /// <summary>
        /// Clears every cached reference so that the next visit to the startup scene rebuilds
        /// everything against new objects.
        /// </summary>
        private static void Teardown()
        {
            if (_root != null)
                Object.Destroy(_root);
            _root = null;
            _template = null;
            _box = null;
            _customization = null;
        }

        private static void Randomize()
        {
            // Rejected clicks do not move _lastClick, so a held click rolls once per interval. An
            // interval of 0 never blocks, because the time difference is never negative.
            if (Time.unscaledTime - _lastClick < _clickInterval.Value)
                return;
            _lastClick = Time.unscaledTime;

            PlayerCustomizaton pc = Customization();
            if (pc == null)
            {
                Log.LogWarning("Random clicked, but the customization screen was not found.");
                return;
            }

            // The model can be 0 or 1, because the upper bound of the integer Random.Range is
            // exclusive.
            if (_randomizeGender.Value)
                pc.SetPlayerModel(Random.Range(0, 2));

            SetIndexed(pc, HairsField, SetHairMethod, HairIndexMethod);
            SetIndexed(pc, BeardsField, SetBeardMethod, BeardIndexMethod);

            // The hair level and the hair tone both report through OnHairHueChange.
            Shuffle(pc.m_skinHue, pc.OnSkinHueChange);
            Shuffle(pc.m_hairLevel, pc.OnHairHueChange);
            Shuffle(pc.m_hairTone, pc.OnHairHueChange);
        }

        /// <summary>
        /// Picks a uniform index and writes it through the setter. Nothing happens if the field is
        /// not a non-empty collection.
        /// </summary>
        private static void SetIndexed(PlayerCustomizaton pc, FieldInfo field, MethodInfo setter, MethodInfo getter)
        {
            if (field == null || setter == null)
                return;
            ICollection all = field.GetValue(pc) as ICollection;
            if (all == null || all.Count == 0)
                return;

            int count = all.Count;
            int pick = Random.Range(0, count);

            // When the pick equals the current index, it shifts by 1 to count - 1 and wraps
            // around. The result is always a different entry, with each other entry equally
            // likely. For example, with count 5, current 2 and an offset of 3, the pick becomes 0.
            // With a single entry the pick is always 0.
            if (getter != null && count > 1)
            {
                object current = getter.Invoke(pc, null);
                if (current is int && (int)current == pick)
                    pick = (pick + Random.Range(1, count)) % count;
            }

            setter.Invoke(pc, new object[] { pick });
        }

        // When the draw happens to equal the current value, Slider.set_value
        // is a no-op and OnValueChanged never fires, so the handler runs by hand.
        private static void Shuffle(Slider slider, System.Action<float> handler)
        {
            if (slider == null)
                return;
            // The comparison uses slider.value after the assignment, so any clamping or rounding
            // the slider applies is also counted as no change.
            float before = slider.value;
            float after = Random.Range(slider.minValue, slider.maxValue);
            slider.value = after;
            if (handler != null && Mathf.Approximately(before, slider.value))
                handler(after);
        }
    }
}
