/*
 * Adds a throttle control strip to the bottom of the cargo monitor window and keeps it in step
 * with the selected monitor's stored setting. Attach runs when the window opens: it grows the
 * window, then either builds the strip or reconnects to one built earlier, and finally calls
 * Refresh. Refresh loads the setting for the monitor's entity into _current. The switch and rate
 * handlers change that object, save it and invalidate GateManager. The static widget fields,
 * _current and _window always describe the last window attached, so Rebind must run whenever an
 * existing strip is reused.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace BeltThrottle
{
    internal static class MonitorPanel
    {
        /// <summary>
        /// Child name used both to create the strip and to find it again under the window rect on
        /// later opens.
        /// </summary>
        private const string RootName = "BeltThrottlePanel";
        /// <summary>
        /// Pixels added to the window height to make room for the 42-pixel strip placed 8 pixels
        /// above the bottom edge.
        /// </summary>
        private const float ExtraHeight = 56f;

        /// <summary>
        /// Original anchored position of each window, keyed by Unity instance ID and recorded the
        /// first time ExtendHeight sees that window.
        /// </summary>
        private static readonly Dictionary<int, Vector2> BasePos = new Dictionary<int, Vector2>();
        /// <summary>
        /// The window's size before it is grown, keyed the same way, so each open grows it once.
        /// </summary>
        private static readonly Dictionary<int, Vector2> BaseSize = new Dictionary<int, Vector2>();
        private static readonly Color OnColor = new Color(0.13f, 0.60f, 0.70f, 0.95f);
        private static readonly Color OffColor = new Color(0.26f, 0.30f, 0.35f, 0.95f);
        private static readonly Color TextColor = new Color(0.85f, 0.90f, 0.95f, 1f);
        private static readonly Color DimColor = new Color(0.60f, 0.70f, 0.80f, 1f);

        /// <summary>
        /// The strip's root object. Refresh tests it with the Unity bool operator as well, so a
        /// destroyed root counts as missing.
        /// </summary>
        private static GameObject _root;

        private static Button _switchButton;
        private static Image _switchBg;
        private static Text _switchText;
        private static InputField _rateField;
        private static Text _unitText;
        private static Text _hintText;

        /// <summary>
        /// Setting of the monitor currently shown. The click and end-edit handlers change its
        /// fields directly and then call ThrottleSettings.Save.
        /// </summary>
        private static MonitorSetting _current;
        /// <summary>
        /// Entity of the bound monitor; in this file it is only used in the toggle log line.
        /// </summary>
        private static int _boundEntity;
        /// <summary>
        /// Last window passed to Attach. UpdateHint reads its traffic, factory and monitor ID to
        /// ask GateManager for the current ratio.
        /// </summary>
        private static UIMonitorWindow _window;

        internal static void Attach(UIMonitorWindow w)
        {
            if (w == null || w.monitorWindowRect == null) return;
            _window = w;

            Transform host = w.monitorWindowRect;
            Transform existing = host.Find(RootName);

            // Runs on every open, before the strip is looked up, so the window is sized the same
            // whether or not the strip already exists.
            ExtendHeight(w);
            if (existing != null)
            {
                _root = existing.gameObject;
                // The static references may still point at widgets from an earlier open, so they
                // are looked up again by name before Refresh uses them.
                Rebind();
                Refresh(w);
                return;
            }

            Create(w, host);
            Refresh(w);
        }

        /// <summary>
        /// Binds the panel to the window's current monitor. Any failed check returns early and
        /// leaves the earlier _current and widget text unchanged.
        /// </summary>
        internal static void Refresh(UIMonitorWindow w)
        {
            if (w == null || _root == null || !_root) return;
            if (w.cargoTraffic == null || w.factory == null) return;
            // ID 0 is treated as no monitor, and a pool slot whose stored id differs from its
            // index is treated as unused.
            if (w.monitorId == 0) return;
            if (w.cargoTraffic.monitorPool == null || w.monitorId >= w.cargoTraffic.monitorPool.Length) return;
            if (w.cargoTraffic.monitorPool[w.monitorId].id != w.monitorId) return;

            int entity = w.cargoTraffic.monitorPool[w.monitorId].entityId;
            if (entity <= 0) return;

            _boundEntity = entity;
            _current = ThrottleSettings.Get(w.factory.planetId, entity);

            if (_rateField != null) _rateField.SetTextWithoutNotify(FormatRate(_current.rate));
            // Unit 1 shows the per-second label and any other value shows the per-minute label,
            // matching MonitorSetting.RatePerMinute.
            if (_unitText != null) _unitText.text = _current.unit == 1 ? "个/秒" : "个/分钟";

            ApplySwitchVisual(_current.enabled);
            UpdateHint();
        }

        /// <summary>
        /// Sets the window height to its recorded original plus ExtraHeight rather than adding to
        /// the current size, so repeated opens never grow it twice.
        /// </summary>
        internal static void ExtendHeight(UIMonitorWindow w)
        {
            if (w == null || w.monitorWindowRect == null) return;
            RectTransform winRT = w.monitorWindowRect;
            int key = w.GetInstanceID();
            Vector2 origPos;
            if (!BasePos.TryGetValue(key, out origPos))
            {
                origPos = winRT.anchoredPosition;
                BasePos[key] = origPos;
                BaseSize[key] = winRT.sizeDelta;
            }

            Vector2 sd = BaseSize[key];
            winRT.sizeDelta = new Vector2(sd.x, sd.y + ExtraHeight);

            float yShift = 0f;
            // The shift is only applied when the vertical anchors coincide; with stretched
            // anchors, anchoredPosition does not map to a fixed edge this way.
            if (Mathf.Abs(winRT.anchorMax.y - winRT.anchorMin.y) < 0.001f)
                yShift = -(1f - winRT.pivot.y) * ExtraHeight;
            winRT.anchoredPosition = new Vector2(origPos.x, origPos.y + yShift);
        }

        /// <summary>
        /// Builds the strip from scratch. The switch, two labels, rate field and unit label are
        /// laid out left to right at fixed x offsets (8, 68, 138, 206, 296), and the hint text is
        /// right-aligned. Widget names are set so that Rebind can find them later.
        /// </summary>
        private static void Create(UIMonitorWindow w, Transform host)
        {
            GameObject root = new GameObject(RootName, typeof(RectTransform));
            root.transform.SetParent(host, false);
            root.transform.SetAsLastSibling();
            RectTransform rootRT = (RectTransform)root.transform;
            rootRT.anchorMin = new Vector2(0f, 0f);
            rootRT.anchorMax = new Vector2(1f, 0f);
            rootRT.pivot = new Vector2(0.5f, 0f);
            rootRT.anchoredPosition = new Vector2(0f, 8f);
            // Anchors span the bottom edge, so the strip is the window width minus 36 pixels, 42
            // pixels tall, and sits 8 pixels above the bottom.
            rootRT.sizeDelta = new Vector2(-36f, 42f);

            LayoutElement rootLE = root.AddComponent<LayoutElement>();
            // Keeps any layout group on the window from moving or resizing the strip.
            rootLE.ignoreLayout = true;
            Image rootBg = root.AddComponent<Image>();
            rootBg.color = new Color(0f, 0f, 0f, 0.22f);
            rootBg.raycastTarget = false;

            Font font = GetFont(w);

            GameObject switchGo = new GameObject("btSwitch",
                typeof(RectTransform), typeof(Image), typeof(Button));
            switchGo.transform.SetParent(root.transform, false);
            Place((RectTransform)switchGo.transform, 8f, 52f, 26f);
            _switchBg = switchGo.GetComponent<Image>();
            _switchBg.color = OffColor;
            _switchButton = switchGo.GetComponent<Button>();
            _switchButton.targetGraphic = _switchBg;
            // With no transition, the button's colour is set only by ApplySwitchVisual.
            _switchButton.transition = Selectable.Transition.None;
            _switchButton.onClick.AddListener(OnSwitchClick);

            // This label keeps NewText's default name "btText", which Rebind relies on to find the
            // switch label.
            Text switchLabel = NewText(switchGo.transform, font, "关", 13, TextAnchor.MiddleCenter);
            RectTransform slRT = (RectTransform)switchLabel.transform;
            slRT.anchorMin = Vector2.zero;
            slRT.anchorMax = Vector2.one;
            slRT.offsetMin = Vector2.zero;
            slRT.offsetMax = Vector2.zero;
            _switchText = switchLabel;

            Text label = NewText(root.transform, font, "限速器", 14, TextAnchor.MiddleLeft);
            label.name = "btText_label";
            Place((RectTransform)label.transform, 68f, 60f, 20f);

            Text rateLabel = NewText(root.transform, font, "目标流速", 14, TextAnchor.MiddleLeft);
            rateLabel.name = "btText_label2";
            Place((RectTransform)rateLabel.transform, 138f, 64f, 20f);

            if (w.cargoFlowInputField != null)
            {
                // Copies the window's own flow input field so the new field matches its look and
                // input settings. It is not built from empty objects.
                InputField rate = UnityEngine.Object.Instantiate(w.cargoFlowInputField, root.transform);
                rate.name = "btRate";
                // Clears listeners on the copy before adding the handler, so edits only reach
                // OnRateEndEdit.
                rate.onValueChanged.RemoveAllListeners();
                rate.onEndEdit.RemoveAllListeners();
                rate.onEndEdit.AddListener(OnRateEndEdit);

                GameObject bgGo = new GameObject("bg", typeof(RectTransform), typeof(Image));
                bgGo.transform.SetParent(rate.transform, false);
                // First sibling so the translucent background draws behind the field's text.
                bgGo.transform.SetAsFirstSibling();
                RectTransform bgRT = (RectTransform)bgGo.transform;
                bgRT.anchorMin = Vector2.zero;
                bgRT.anchorMax = Vector2.one;
                bgRT.offsetMin = Vector2.zero;
                bgRT.offsetMax = Vector2.zero;
                Image bgImg = bgGo.GetComponent<Image>();
                bgImg.color = new Color(1f, 1f, 1f, 0.15f);
                bgImg.raycastTarget = false;

                Place((RectTransform)rate.transform, 206f, 84f, 26f);
                _rateField = rate;
            }
            else if (Plugin.Log != null)
            {
                Plugin.Log.LogWarning("[BeltThrottle] 面板里没有 cargoFlowInputField，速度输入框无法创建。");
            }

            _unitText = NewText(root.transform, font, "个/分钟", 13, TextAnchor.MiddleLeft);
            _unitText.name = "btText_unit";
            Place((RectTransform)_unitText.transform, 296f, 64f, 20f);
            _unitText.color = DimColor;

            _hintText = NewText(root.transform, font, "", 12, TextAnchor.MiddleRight);
            _hintText.name = "btText_hint";
            RectTransform htRT = (RectTransform)_hintText.transform;
            htRT.anchorMin = new Vector2(0f, 0.5f);
            htRT.anchorMax = new Vector2(1f, 0.5f);
            htRT.pivot = new Vector2(1f, 0.5f);
            htRT.anchoredPosition = new Vector2(-10f, 0f);
            htRT.sizeDelta = new Vector2(200f, 20f);
            _hintText.color = DimColor;

            _root = root;
        }

        /// <summary>
        /// Clears every widget reference first, so any child that cannot be found stays null. Each
        /// user of these fields checks for null.
        /// </summary>
        private static void Rebind()
        {
            _switchButton = null;
            _switchBg = null;
            _switchText = null;
            _rateField = null;
            _unitText = null;
            _hintText = null;
            if (_root == null) return;
            Transform t = _root.transform;

            Transform sw = t.Find("btSwitch");
            if (sw != null)
            {
                _switchButton = sw.GetComponent<Button>();
                _switchBg = sw.GetComponent<Image>();
                if (_switchButton != null)
                {
                    // Removing before adding keeps one subscription even if Rebind runs for the
                    // same strip many times.
                    _switchButton.onClick.RemoveListener(OnSwitchClick);
                    _switchButton.onClick.AddListener(OnSwitchClick);
                }
                Transform lab = sw.Find("btText");
                if (lab != null) _switchText = lab.GetComponent<Text>();
            }

            Transform r = t.Find("btRate");
            if (r != null)
            {
                _rateField = r.GetComponent<InputField>();
                if (_rateField != null)
                {
                    _rateField.onEndEdit.RemoveListener(OnRateEndEdit);
                    _rateField.onEndEdit.AddListener(OnRateEndEdit);
                }
            }
            Transform u = t.Find("btText_unit");
            if (u != null) _unitText = u.GetComponent<Text>();
            Transform h = t.Find("btText_hint");
            if (h != null) _hintText = h.GetComponent<Text>();
        }

        private static void OnSwitchClick()
        {
            // Does nothing until Refresh has bound a setting.
            if (_current == null) return;
            _current.enabled = !_current.enabled;
            ThrottleSettings.Save();
            // Invalidate runs after the change so GateManager does not keep using results based on
            // the old switch state.
            GateManager.Invalidate();
            ApplySwitchVisual(_current.enabled);
            UpdateHint();
            if (Plugin.Log != null)
                Plugin.Log.LogInfo("[BeltThrottle] 监控器 entity#" + _boundEntity +
                                   " 限速器" + (_current.enabled ? "开启" : "关闭"));
        }

        private static void ApplySwitchVisual(bool on)
        {
            if (_switchBg != null) _switchBg.color = on ? OnColor : OffColor;
            if (_switchText != null) _switchText.text = on ? "开" : "关";
        }

        /// <summary>
        /// Input that fails to parse keeps the current rate. The value is then clamped to
        /// 0..100000. For example "-5" becomes 0, "abc" keeps the old rate, and "12.34567" is
        /// stored as-is but shown as "12.346".
        /// </summary>
        private static void OnRateEndEdit(string text)
        {
            if (_current == null) return;
            float v;
            // float.TryParse uses the current culture, so the decimal separator expected depends
            // on system settings.
            if (!float.TryParse(text, out v)) v = _current.rate;
            if (v < 0f) v = 0f;
            if (v > 100000f) v = 100000f;

            _current.rate = v;
            ThrottleSettings.Save();
            GateManager.Invalidate();
            // Writes without notify so putting back the formatted text does not fire the field's
            // change events.
            if (_rateField != null) _rateField.SetTextWithoutNotify(FormatRate(v));
            UpdateHint();
        }

        /// <summary>
        /// Checks in order: disabled, then a rate of 0 or less, and only then asks GateManager for
        /// the pass ratio of the bound monitor. If the window, traffic or pool is unusable the
        /// ratio stays 0.
        /// </summary>
        private static void UpdateHint()
        {
            if (_hintText == null || _current == null) return;
            if (!_current.enabled) { _hintText.text = "关闭 = 原版监控器"; return; }
            if (_current.rate <= 0f) { _hintText.text = "速率 0 = 不限流"; return; }

            CargoTraffic ct = _window != null ? _window.cargoTraffic : null;
            // Planet ID falls back to 0 when no factory is available.
            int pid = _window != null && _window.factory != null ? _window.factory.planetId : 0;
            float ratio = 0f;
            if (ct != null && _window != null && _window.monitorId > 0 &&
                ct.monitorPool != null && _window.monitorId < ct.monitorPool.Length)
                ratio = GateManager.GetRatio(ct, ct.monitorPool[_window.monitorId], pid);

            // A ratio of 0 or less is shown as not throttled. Otherwise it is shown as a
            // percentage with one optional decimal, for example 0.375 gives "37.5%".
            _hintText.text = ratio <= 0f ? "目标 ≥ 满速，不限流" : "放行 " + (ratio * 100f).ToString("0.#") + "%";
        }

        private static string FormatRate(float v)
        {
            return v.ToString("0.###");
        }

        /// <summary>
        /// Uses the game window's own font when it can, first from the period text and then from
        /// the flow field's text component. It falls back to the built-in legacy font and returns
        /// null if that lookup throws.
        /// </summary>
        private static Font GetFont(UIMonitorWindow w)
        {
            try
            {
                if (w.periodText != null && w.periodText.font != null) return w.periodText.font;
                if (w.cargoFlowInputField != null && w.cargoFlowInputField.textComponent != null &&
                    w.cargoFlowInputField.textComponent.font != null)
                    return w.cargoFlowInputField.textComponent.font;
            }
            catch { }
            try
            {
                return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            catch { return null; }
        }

        private static Text NewText(Transform parent, Font font, string content, int size, TextAnchor align)
        {
            GameObject go = new GameObject("btText", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.text = content;
            t.alignment = align;
            t.color = TextColor;
            // Overflow in both directions means fixed-size rects never wrap or clip the text.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Turning off raycasts lets clicks on the switch label reach the button underneath.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// Anchors and pivot sit at the parent's left middle, so x is the distance from the left
        /// edge and the element is centred vertically.
        /// </summary>
        private static void Place(RectTransform rt, float x, float width, float height)
        {
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(width, height);
        }
    }
}
