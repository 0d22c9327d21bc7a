/*
 * Draws the local player's air as a HUD dial with a needle, a countdown in seconds and a low-air
 * blink, all built in code. The first Show call builds the hierarchy under the HUD container, and
 * the face texture is painted once. Later Show calls fade the dial in and set the needle and text
 * each frame; Hide fades it out and deactivates it. Every element shares the same 270° sweep, so
 * the needle angle and the painted ticks and warning arc agree.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tidewater.AirTank
{
    // Air dial built in code under the HUD container. One instance.
    internal static class TankGauge
    {
        /// <summary>
        /// Degrees of arc the needle can cover, centred on straight up, with a 90° gap at the
        /// bottom.
        /// </summary>
        const float Sweep = 270f;
        const int Tex = 128;

        static GameObject _root;
        static RectTransform _needle;
        static TextMeshProUGUI _text;
        static CanvasGroup _group;

        /// <summary>
        /// Meant to be called every frame: the alpha moves 4 per second toward 1, so a full fade-in
        /// takes 0.25 s. If the HUD is not ready, nothing is drawn and the build is tried again on
        /// the next call.
        /// </summary>
        internal static void Show(float air, float seconds, bool refilling)
        {
            if (_root == null && !Build()) return;
            if (!_root.activeSelf) _root.SetActive(true);

            _group.alpha = Mathf.MoveTowards(_group.alpha, 1f, Time.deltaTime * 4f);
            // A full tank (air 1) gives z = -135°, pointing down and to the right. Empty gives
            // +135°, down and to the left, and half gives 0°, straight up. Air is clamped to 0..1
            // first.
            float z = Mathf.Lerp(Sweep / 2f, -Sweep / 2f, Mathf.Clamp01(air));
            _needle.localRotation = Quaternion.Euler(0f, 0f, z);
            // Seconds are rounded up, so 12.2 shows as "13 s". A trailing "+" marks refilling.
            _text.text = refilling ? ((int)Mathf.Ceil(seconds)) + " s  +" : ((int)Mathf.Ceil(seconds)) + " s";
            bool low = seconds <= TankLocal.LowSeconds;
            // At or below the low threshold the text is red for 0.5 s of every 0.8 s, and solid
            // red once seconds reach zero.
            _text.color = low && (Time.time % 0.8f < 0.5f || seconds <= 0f)
                ? new Color(1f, 0.25f, 0.2f) : new Color(0.95f, 0.85f, 0.6f);
        }

        /// <summary>
        /// Fades the dial out at the same rate as Show fades it in, and deactivates it once alpha
        /// hits zero. A later Show resumes from the current alpha.
        /// </summary>
        internal static void Hide()
        {
            if (_root == null || !_root.activeSelf) return;
            _group.alpha = Mathf.MoveTowards(_group.alpha, 0f, Time.deltaTime * 4f);
            if (_group.alpha <= 0f) _root.SetActive(false);
        }

        /// <summary>
        /// Returns false without building anything when the HUD container is missing. The dial
        /// hangs at the container's right middle, 28 px in and 30 px down, at 96×96, and is left
        /// inactive with alpha 0 until Show. Children are added in draw order, so the hub covers
        /// the needle's pivot.
        /// </summary>
        static bool Build()
        {
            var hud = HUDManager.Instance;
            if (hud == null || hud.HUDContainer == null) return false;

            _root = new GameObject("TidewaterAirGauge", typeof(RectTransform));
            var rt = (RectTransform)_root.transform;
            rt.SetParent(hud.HUDContainer.transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-28f, -30f);
            rt.sizeDelta = new Vector2(96f, 96f);
            _group = _root.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;

            var dial = new GameObject("Dial", typeof(RectTransform)).AddComponent<RawImage>();
            dial.transform.SetParent(rt, false);
            Fill((RectTransform)dial.transform);
            dial.texture = DialTexture();
            dial.raycastTarget = false;

            var nd = new GameObject("Needle", typeof(RectTransform)).AddComponent<Image>();
            nd.transform.SetParent(rt, false);
            _needle = (RectTransform)nd.transform;
            _needle.anchorMin = _needle.anchorMax = new Vector2(0.5f, 0.5f);
            // The pivot sits 8% up from the needle's base, so the needle turns about a point near
            // the dial centre instead of about its middle.
            _needle.pivot = new Vector2(0.5f, 0.08f);
            _needle.sizeDelta = new Vector2(4f, 40f);
            nd.color = new Color(1f, 0.55f, 0.15f);
            nd.raycastTarget = false;

            var hub = new GameObject("Hub", typeof(RectTransform)).AddComponent<Image>();
            hub.transform.SetParent(rt, false);
            var hubRt = (RectTransform)hub.transform;
            hubRt.anchorMin = hubRt.anchorMax = new Vector2(0.5f, 0.5f);
            hubRt.sizeDelta = new Vector2(9f, 9f);
            hub.color = new Color(0.1f, 0.1f, 0.1f);
            hub.raycastTarget = false;

            _text = new GameObject("Seconds", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            _text.transform.SetParent(rt, false);
            var tr = (RectTransform)_text.transform;
            // Anchored to the dial's bottom edge with the pivot at its top, so the 20 px line runs
            // from 14 px above that edge to 6 px below it.
            tr.anchorMin = new Vector2(0f, 0f);
            tr.anchorMax = new Vector2(1f, 0f);
            tr.pivot = new Vector2(0.5f, 1f);
            tr.anchoredPosition = new Vector2(0f, 14f);
            tr.sizeDelta = new Vector2(0f, 20f);
            if (hud.chatText != null) _text.font = hud.chatText.font;
            _text.fontSize = 15f;
            _text.alignment = TextAlignmentOptions.Center;
            _text.raycastTarget = false;

            var label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(rt, false);
            var lr = (RectTransform)label.transform;
            lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 0.5f);
            lr.anchoredPosition = new Vector2(0f, 17f);
            lr.sizeDelta = new Vector2(60f, 14f);
            if (hud.chatText != null) label.font = hud.chatText.font;
            label.fontSize = 9f;
            label.text = "AIR";
            label.alignment = TextAlignmentOptions.Center;
            label.color = new Color(0.75f, 0.75f, 0.72f);
            label.raycastTarget = false;

            _root.SetActive(false);
            return true;
        }

        static void Fill(RectTransform r)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Paints the face once. Pixels outside the radius stay transparent. The outer 14% of the
        /// radius is a shaded brass rim, and the space inside it is a dark face. Between 62% and
        /// 80% of the radius, the part of the sweep at the empty end is a red warning arc, as long
        /// as the low threshold's share of the configured tank time. Eleven ticks sit at each tenth
        /// of the sweep.
        /// </summary>
        static Texture2D DialTexture()
        {
            var t = new Texture2D(Tex, Tex, TextureFormat.RGBA32, mipChain: false)
                { name = "TidewaterAirDial", wrapMode = TextureWrapMode.Clamp };
            const float c = (Tex - 1) / 2f;
            const float radius = Tex / 2f - 1f;
            // With a low threshold one sixth of the tank time, the red arc covers the first 45° of
            // the sweep from the empty end. The config value is clamped to at least 1 to avoid
            // dividing by zero.
            float warnFrac = TankLocal.LowSeconds / Mathf.Max(1f, Plugin.TankSeconds.Value);
            var px = new Color32[Tex * Tex];
            for (int y = 0; y < Tex; y++)
                for (int x = 0; x < Tex; x++)
                {
                    float dx = x - c, dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color col = new Color(0f, 0f, 0f, 0f);
                    if (d <= radius)
                    {
                        // Texture rows run bottom to top, so this angle is 0° straight up and
                        // positive to the left. Mapping +135° to 0 and -135° to 1 matches the
                        // needle's empty and full ends.
                        float ang = Mathf.Atan2(-dx, dy) * Mathf.Rad2Deg;
                        float frac = Mathf.InverseLerp(Sweep / 2f, -Sweep / 2f, ang);
                        bool inSweep = Mathf.Abs(ang) <= Sweep / 2f;
                        col = new Color(0.06f, 0.065f, 0.07f, 0.88f);
                        if (d > radius * 0.86f)
                            col = new Color(0.55f, 0.45f, 0.25f, 1f) * (0.75f + 0.25f * Mathf.Sin(ang * 0.05f + d));
                        else if (inSweep && d > radius * 0.62f && d < radius * 0.8f && frac <= warnFrac)
                            col = new Color(0.75f, 0.12f, 0.08f, 0.95f);
                        else if (inSweep && d > radius * 0.66f && d < radius * 0.84f
                            && Mathf.Abs(frac * 10f - Mathf.Round(frac * 10f)) < 0.035f * (radius / d) * 2.2f)
                            col = new Color(0.85f, 0.83f, 0.75f, 1f);
                        // Pixels within half a pixel of the edge lose up to half their alpha,
                        // which softens the rim's outline.
                        col.a *= Mathf.Clamp01(radius - d + 0.5f);
                    }
                    px[y * Tex + x] = col;
                }
            t.SetPixels32(px);
            // The pixel data is not kept readable after upload, so the texture cannot be repainted
            // in place.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return t;
        }
    }
}
