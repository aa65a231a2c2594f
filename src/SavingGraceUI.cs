/*
 * Builds and animates the escape widget under the game's HUD container: a framed bar with a fill
 * that grows from the left, a "MASH!" label, and a two-layer key that sinks on each press. The
 * controller calls SetVisible to show or hide it, SetFill to set the progress, and Tick every
 * frame to animate the key. The objects are built the first time SetVisible(true) finds a HUD, and
 * the rounded sprites are generated in code and cached in static fields.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SavingGrace
{
    /// <summary>
    /// The on-screen widget, built entirely from code (HUDContainer children).
    /// </summary>
    internal class SavingGraceUI
    {
        // ---- size / layout -------------------------------------------------
        private const float Scale = 0.7f;     // whole widget at 70% of original size
        private const float OffsetX = 0f;     // pixels from screen centre (+ = right)
        private const float OffsetY = 105f;   // pixels above the hotbar
        // --------------------------------------------------------------------

        // Shared sprites / colours.
        private static Sprite whiteSprite;
        private static Sprite keySprite;
        private static Sprite slotSprite;
        private static readonly Color BarFillColor = Color.white;
        private static readonly Color BarBackColor = new Color(0.04f, 0.04f, 0.05f, 0.75f);

        private GameObject root;
        private Image fill;
        private RectTransform keyTop;     // moves down to show a press
        private float keyDepth;           // how far the key sinks when pressed
        private float pressAmount;        // 0 = fully up, 1 = fully pressed
        /// <summary>
        /// NaN never matches any value, so the first Tick after Build always writes the key
        /// position.
        /// </summary>
        private float lastKeyY = float.NaN;

        // Animation pacing — controls how often the key visibly "presses".
        private float sincePress = 1f;    // seconds since the last key-down
        /// <summary>
        /// Countdown to the next automatic tap once input has been idle for more than 0.6 s.
        /// </summary>
        private float autoTimer = 0.3f;

        // ------------------------------------------------------------------

        public void SetVisible(bool visible)
        {
            // Build returns without creating root when the HUD isn't ready, so later calls try
            // again.
            if (visible && root == null) Build();
            if (root != null && root.activeSelf != visible) root.SetActive(visible);
            // Hiding resets the animation, so the next time the widget appears the key starts up
            // and waits before its first automatic tap.
            if (!visible)
            {
                pressAmount = 0f;
                sincePress = 1f;
                autoTimer = 0.3f;
            }
        }

        public void SetFill(float amount)
        {
            if (fill != null) fill.fillAmount = amount;
        }

        /// <summary>Drive the sinking animation: a press animates the key going down.</summary>
        public void Tick(float dt, bool pressed)
        {
            if (keyTop == null) return;

            sincePress += dt;

            if (pressed)
            {
                sincePress = 0f;
                pressAmount = 1f;
                // With no further presses, the first automatic tap comes about 1.05 s later: 0.6 s
                // before the idle countdown starts, then the 0.45 s countdown. Later taps follow
                // every 0.45 s.
                autoTimer = 0.45f;
            }
            else if (sincePress > 0.6f)
            {
                // Keep it visibly "tapping" slowly whenever no real input came in.
                autoTimer -= dt;
                if (autoTimer <= 0f)
                {
                    pressAmount = 1f;
                    autoTimer = 0.45f;
                }
            }

            // The key rises at 7 units per second, so a full press takes about 0.14 s to spring
            // back up.
            pressAmount = Mathf.MoveTowards(pressAmount, 0f, dt * 7f);

            // A pressAmount of 1 puts the key top at y = 0, level with the base, and a pressAmount
            // of 0 raises it by keyDepth, which is 4.2 at Scale 0.7.
            float newY = keyDepth * (1f - pressAmount);
            // Skips the RectTransform write when the position hasn't changed, which covers every
            // frame while the key is at rest.
            if (!Mathf.Approximately(newY, lastKeyY))
            {
                lastKeyY = newY;
                keyTop.anchoredPosition = new Vector2(0f, newY);
            }
        }

        // ------------------------------------------------------------------

        private void Build()
        {
            var hud = HUDManager.Instance;
            if (hud == null || hud.HUDContainer == null) return;

            // At Scale 0.7 the bar is 224 × 44.8, the border is max(2, 2.1) = 2.1, and the fill
            // inset is max(2, 3.584) ≈ 3.58.
            float barW = 320f * Scale;                           // bar width
            float barH = 64f * Scale;                            // bar height
            float border = Mathf.Max(2f, 3f * Scale);            // gap inside the frame
            float fillInset = Mathf.Max(2f, barH * 0.08f);       // extra gap around the fill
            float keyW = 104f * Scale;                           // key width
            float keyH = 38f * Scale;                            // key height
            float gap = 10f * Scale;                             // gap between bar and key

            keyDepth = 6f * Scale;

            Sprite white = GetWhiteSprite();

            // Outer frame.
            root = new GameObject("SavingGraceBar",
                typeof(RectTransform), typeof(Image));
            var rootRt = root.GetComponent<RectTransform>();
            rootRt.SetParent(hud.HUDContainer.transform, false);
            Center(rootRt);
            rootRt.sizeDelta = new Vector2(barW, barH);

            // The white root image shows only as a border, because the dark backing is inset from
            // it by border on every side.
            var rootImg = root.GetComponent<Image>();
            rootImg.sprite = white;
            rootImg.color = Color.white;
            rootImg.raycastTarget = false;

            // Inner square: darker, fills from the left.
            Image inner = CreateImage("Inner", rootRt, white, BarBackColor);
            Stretch(inner.rectTransform, border);

            fill = CreateImage("Fill", rootRt, white, BarFillColor);
            // The fill is inset further than the backing, which leaves a dark rim around it of
            // about 2.1 + 3.58 = 5.68 at Scale 0.7.
            Stretch(fill.rectTransform, border + fillInset);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.fillOrigin = (int)Image.OriginHorizontal.Left;
            fill.fillAmount = 0f;

            // "MASH!" label just above the bar.
            TMP_FontAsset gameFont = FindGameFont(hud);
            Plugin.Log.LogInfo("Saving Grace label font: " +
                (gameFont != null ? gameFont.name : "none found, using TMP default"));
            // The label's centre sits half the bar height plus 19.6 above the bar's centre, so the
            // label clears the frame.
            CreateLabel("MashLabel", rootRt, "MASH!", gameFont, 34f * Scale, Color.white,
                new Vector2(0f, barH * 0.5f + 28f * Scale));

            // The 3D key prompt just below the bar.
            var key = new GameObject("KeyPrompt", typeof(RectTransform));
            var keyRt = key.GetComponent<RectTransform>();
            keyRt.SetParent(rootRt, false);
            Center(keyRt);
            // The container is tall enough for the key face plus its sink depth, and it sits gap
            // below the bar: its centre is at -(22.4 + 7 + (26.6 + 4.2) / 2) = -44.8.
            keyRt.sizeDelta = new Vector2(keyW, keyH + keyDepth);
            keyRt.anchoredPosition = new Vector2(0f, -(barH * 0.5f + gap + (keyH + keyDepth) * 0.5f));

            Image keyBase = CreateImage("KeyBase", keyRt, GetKeySprite(), new Color(0.5f, 0.5f, 0.53f, 1f));
            keyBase.type = Image.Type.Sliced;
            // The darker base is anchored to the bottom and never moves, while the lighter top
            // starts keyDepth higher. The strip of base showing beneath the top forms the key's
            // side until Tick lowers the top onto it.
            Place(keyBase.rectTransform, new Vector2(0.5f, 0f), new Vector2(keyW, keyH),
                  Vector2.zero);

            Image keyFront = CreateImage("KeyTop", keyRt, GetKeySprite(), new Color(0.97f, 0.97f, 0.97f, 1f));
            keyFront.type = Image.Type.Sliced;
            Place(keyFront.rectTransform, new Vector2(0.5f, 0f), new Vector2(keyW, keyH),
                  new Vector2(0f, keyDepth));
            keyTop = keyFront.rectTransform;

            // The slot recess on the face.
            Image slot = CreateImage("KeySlot", keyTop, GetSlotSprite(), new Color(0.10f, 0.10f, 0.11f, 1f));
            slot.type = Image.Type.Sliced;
            // Parented to the key top and anchored to its upper edge, so the slot moves down with
            // the face on each press.
            Place(slot.rectTransform, new Vector2(0.5f, 1f), new Vector2(keyW * 0.56f, 9f * Scale),
                  new Vector2(0f, -keyH * 0.28f));

            // Runs last because it moves the finished root; the children are positioned relative
            // to it and don't need changing.
            PlaceAboveHotbar(rootRt, hud);
        }

        private static void Center(RectTransform rt)
        {
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        }

        private static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        private static void Place(RectTransform rt, Vector2 anchor, Vector2 size, Vector2 position)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
        }

        private static Image CreateImage(string name, RectTransform parent,
                                         Sprite sprite, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.GetComponent<RectTransform>().SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        private static Sprite GetWhiteSprite()
        {
            // Uses a 4 × 4 region of Unity's built-in white texture, shared by the frame, the
            // backing and the fill.
            if (whiteSprite == null)
                whiteSprite = Sprite.Create(Texture2D.whiteTexture,
                    new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            return whiteSprite;
        }

        /// <summary>Rounded-rectangle sprite, with border kept through 9-slice scaling.</summary>
        private static Sprite GetKeySprite()
        {
            if (keySprite == null) keySprite = MakeRoundedSprite(10);
            return keySprite;
        }

        private static Sprite GetSlotSprite()
        {
            if (slotSprite == null) slotSprite = MakeRoundedSprite(4);
            return slotSprite;
        }

        private static Sprite MakeRoundedSprite(int radius)
        {
            // Two radius-sized corners plus a 2-pixel middle, so a radius of 10 gives a 22 × 22
            // texture.
            int size = radius * 2 + 2;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };

            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    // Clamping finds the nearest point of the inner square, so middle pixels get a
                    // distance of 0 and corner pixels get their distance from the corner's centre
                    // of curvature.
                    float cx = Mathf.Clamp(px, radius, size - radius);
                    float cy = Mathf.Clamp(py, radius, size - radius);
                    float dist = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                    // Gives a one-pixel soft edge: alpha is full up to radius − 0.5, zero from
                    // radius + 0.5 outwards, and linear in between.
                    float edge = Mathf.Clamp01(radius - dist + 0.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(edge * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply();

            // The border of radius pixels on each side is left unscaled when the image is Sliced,
            // so the corners keep their shape at any size.
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect,
                new Vector4(radius, radius, radius, radius));
            // HideAndDontSave on both the texture and the sprite stops UnloadUnusedAssets from
            // freeing them while the static cache still refers to them.
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>A font from the game's HUD, so the prompts match the rest of the UI.</summary>
        private static TMP_FontAsset FindGameFont(HUDManager hud)
        {
            TMP_FontAsset any = null;
            TMP_Text[] texts = hud.HUDContainer.GetComponentsInChildren<TMP_Text>(true);
            foreach (TMP_Text t in texts)
            {
                if (t == null || t.font == null) continue;
                // Prefer the pixel-art font, which is what the game UI uses.
                if (t.font.name.IndexOf("3270", StringComparison.OrdinalIgnoreCase) >= 0)
                    return t.font;
                // The first non-null font found is kept as the fallback; a null result leaves
                // TextMeshPro's default font in place.
                if (any == null) any = t.font;
            }
            return any;
        }

        private static void CreateLabel(string name, RectTransform parent, string text,
                                        TMP_FontAsset font, float size, Color color,
                                        Vector2 anchoredPosition)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            Center(rt);
            // A fixed 300 × 50 box, wider than the bar, with word wrapping off so the text stays
            // on one line.
            rt.sizeDelta = new Vector2(300f, 50f);
            rt.anchoredPosition = anchoredPosition;

            var tmp = go.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableWordWrapping = false;
            tmp.raycastTarget = false;
            tmp.outlineWidth = 0.2f;
            tmp.outlineColor = new Color32(0, 0, 0, 255);
        }

        /// <summary>Sits above the hotbar slot icons, whatever the player's UI scale is.</summary>
        private static void PlaceAboveHotbar(RectTransform rt, HUDManager hud)
        {
            // Averages the world positions of the non-null slot frames so the widget is centred on
            // the hotbar; with no frames, it stays centred on the screen.
            Image[] icons = hud.itemSlotIconFrames;

            Vector3 sum = Vector3.zero;
            int count = 0;
            if (icons != null)
            {
                foreach (Image icon in icons)
                {
                    if (icon == null) continue;
                    sum += icon.transform.position;
                    count++;
                }
            }

            if (count > 0)
                rt.position = sum / count;

            // Added after the position is set, so the offset is measured from the icons' centre in
            // the parent's local units.
            rt.anchoredPosition += new Vector2(OffsetX, OffsetY);
        }
    }
}
