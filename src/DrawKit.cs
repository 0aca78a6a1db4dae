/*
 * Immediate-mode drawing for HUD and world overlays. Each frame, Begin resets the image pools,
 * text pools and line counter, draw calls take items from those pools, and End closes the pools
 * and disables lines that were not reused. HUD items sit under a root pinned to the player's head,
 * so their positions are head-relative; world items and lines go under a second root. Materials,
 * tiled quad meshes, the font list and per-font text heights are built lazily and cached in static
 * fields shared by all calls.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Vitals
{
    /// <summary>Rendering layer for Vitals displays.</summary>
    internal static class DrawKit
    {
        /// <summary>
        /// Distance from the head at which HUD items are placed; angular sizes become world sizes
        /// as HudDist * tan(degrees), so 10 degrees at 1 gives about 0.176.
        /// </summary>
        public static float HudDist = 1f;

        public static readonly MaterialPropertyBlock PropertyBlock = new MaterialPropertyBlock();
        public static readonly ImgPool Hud = new ImgPool(true, true);
        public static readonly ImgPool World = new ImgPool(false, false);
        public static readonly ImgPool WorldThru = new ImgPool(false, true);
        public static readonly TextPool HudTxt = new TextPool(true, true);
        public static readonly TextPool WorldTxt = new TextPool(false, false);
        public static readonly TextPool WorldTxtThru = new TextPool(false, true);

        /// <summary>
        /// Cached quads keyed by tx * 1000 + ty, so (2, 3) maps to 2003; keys stay distinct only
        /// while ty is between 0 and 999.
        /// </summary>
        private static readonly Dictionary<int, Mesh> _quads = new Dictionary<int, Mesh>();
        private static readonly List<LineRenderer> _lines = new List<LineRenderer>();
        /// <summary>
        /// Scratch buffers overwritten on every Ring or Rect call; Ring fills 29 of the 40 slots,
        /// and Rect fills all five for a closed outline.
        /// </summary>
        private static readonly Vector3[] _ring = new Vector3[40];
        private static readonly Vector3[] _rect = new Vector3[5];
        private static readonly Dictionary<string, TMP_FontAsset> _fonts = new Dictionary<string, TMP_FontAsset>();
        /// <summary>
        /// Measured text height at font size 1, keyed by font name, with "" for a null font;
        /// FontChanged clears it.
        /// </summary>
        private static readonly Dictionary<string, float> _unit = new Dictionary<string, float>();

        private static GameObject _hudRoot;
        private static GameObject _worldRoot;
        private static Material _matThru, _matDepth, _lineMat;
        /// <summary>
        /// Set before the shader lookup, so a failed lookup is not retried and the materials stay
        /// null.
        /// </summary>
        private static bool _matsTried;
        /// <summary>
        /// Lines taken from the pool this frame, and last frame.
        /// </summary>
        private static int _linesUsed, _linesUsedLast;
        /// <summary>
        /// Stays null until the first LoadFonts; it is then set to a list, even an empty one, so
        /// the scan runs only once.
        /// </summary>
        private static List<TMP_FontAsset> _allFonts;
        /// <summary>
        /// Bumped by FontChanged; FontVersion ignores its name argument and returns this one shared
        /// counter.
        /// </summary>
        private static int _fontVer;

        public static Transform HudRoot => Roots()[0];
        public static Transform WorldRoot => Roots()[1];

        /// <summary>
        /// Recreates either root when Unity reports it null or destroyed, and re-pins the HUD root
        /// whenever the head transform changes. It returns a new array on each call, so HudRoot and
        /// WorldRoot allocate every time they are read.
        /// </summary>
        private static Transform[] Roots()
        {
            if (_hudRoot == null)
            {
                _hudRoot = new GameObject("kit_hud");
                _hudRoot.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_worldRoot == null)
            {
                _worldRoot = new GameObject("kit_world");
                _worldRoot.hideFlags = HideFlags.HideAndDontSave;
            }
            Transform head = null;
            // Any exception while reading the head is swallowed, and the HUD root then keeps its
            // previous parent.
            try { head = BoneLib.Player.Head; } catch (Exception) { }
            if (head != null && _hudRoot.transform.parent != head)
            {
                // Zeroing the local pose puts the HUD origin exactly at the head, which is what
                // HudPos directions assume.
                _hudRoot.transform.SetParent(head, false);
                _hudRoot.transform.localPosition = Vector3.zero;
                _hudRoot.transform.localRotation = Quaternion.identity;
            }
            return new[] { _hudRoot.transform, _worldRoot.transform };
        }

        /// <summary>
        /// Must run before any draw call in a frame; it ensures the roots exist and restarts the
        /// line counter at zero.
        /// </summary>
        public static void Begin()
        {
            Roots();
            Hud.Begin(); World.Begin(); WorldThru.Begin();
            HudTxt.Begin(); WorldTxt.Begin(); WorldTxtThru.Begin();
            _linesUsed = 0;
        }

        /// <summary>
        /// Call after all draws in the frame. If last frame used 5 lines and this frame used 3, the
        /// loop below disables indices 3 and 4.
        /// </summary>
        public static void End()
        {
            Hud.End(); World.End(); WorldThru.End();
            HudTxt.End(); WorldTxt.End(); WorldTxtThru.End();
            // Lines used last frame but not this one are disabled; those past _linesUsedLast were
            // already disabled in an earlier frame.
            for (int i = _linesUsed; i < _linesUsedLast && i < _lines.Count; i++)
            {
                if (_lines[i] != null) _lines[i].enabled = false;
            }
            _linesUsedLast = _linesUsed;
        }

        /// <summary>
        /// Disables every line regardless of the counters and zeroes both counters, so the next End
        /// has nothing left to disable.
        /// </summary>
        public static void HideAll()
        {
            Hud.Hide(); World.Hide(); WorldThru.Hide();
            HudTxt.Hide(); WorldTxt.Hide(); WorldTxtThru.Hide();
            for (int i = 0; i < _lines.Count; i++)
                if (_lines[i] != null) _lines[i].enabled = false;
            _linesUsed = 0; _linesUsedLast = 0;
        }

        /// <summary>
        /// The "through" material is drawn at queue 4000, after the depth material at 3500. Either
        /// material can be null if its shader is missing.
        /// </summary>
        public static Material GetMaterial(bool through)
        {
            if (!_matsTried)
            {
                _matsTried = true;
                Shader thruShader = Shader.Find("UI/Default");
                if (thruShader == null) thruShader = Shader.Find("Sprites/Default");
                Shader depthShader = Shader.Find("Sprites/Default");
                if (depthShader == null) depthShader = thruShader;
                if (thruShader != null) { _matThru = new Material(thruShader); _matThru.hideFlags = HideFlags.HideAndDontSave; _matThru.renderQueue = 4000; }
                if (depthShader != null) { _matDepth = new Material(depthShader); _matDepth.hideFlags = HideFlags.HideAndDontSave; _matDepth.renderQueue = 3500; }
                // thruShader already falls back to Sprites/Default, so it is null only when neither
                // shader exists.
                if (thruShader == null) ModHelpers.Log.Warning("No sprite shader found - images will not draw.");
            }
            return through ? _matThru : _matDepth;
        }

        /// <summary>
        /// Builds a unit quad centred on the origin in the XY plane with UVs running from 0 to tx
        /// and 0 to ty, so a repeating texture tiles tx by ty times. The mesh is rebuilt if the
        /// cached one has been destroyed.
        /// </summary>
        public static Mesh Quad(int tx, int ty)
        {
            int key = tx * 1000 + ty;
            if (_quads.TryGetValue(key, out var m) && m != null) return m;
            m = new Mesh();
            m.vertices = new Il2CppStructArray<Vector3>(new[] {
                new Vector3(-0.5f,-0.5f,0f), new Vector3(0.5f,-0.5f,0f), new Vector3(0.5f,0.5f,0f), new Vector3(-0.5f,0.5f,0f) });
            m.uv = new Il2CppStructArray<Vector2>(new[] {
                new Vector2(0,0), new Vector2(tx,0), new Vector2(tx,ty), new Vector2(0,ty) });
            m.colors = new Il2CppStructArray<Color>(new[] { Color.white, Color.white, Color.white, Color.white });
            m.triangles = new Il2CppStructArray<int>(new[] { 0, 2, 1, 0, 3, 2 });
            m.RecalculateBounds();
            _quads[key] = m;
            return m;
        }

        /// <summary>
        /// Keeps the first font found for each name and sorts the list by name, ignoring case.
        /// Fonts loaded after the first call are never picked up.
        /// </summary>
        private static void LoadFonts()
        {
            if (_allFonts != null) return;
            _allFonts = new List<TMP_FontAsset>();
            try
            {
                var arr = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                var seen = new HashSet<string>();
                for (int k = 0; k < arr.Length; k++)
                {
                    var f = arr[k];
                    if (f == null) continue;
                    if (seen.Add(f.name)) _allFonts.Add(f);
                }
                _allFonts.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e) { ModHelpers.Warn("fonts", e.Message); }
        }

        public static List<string> FontNames()
        {
            LoadFonts();
            var list = new List<string>();
            foreach (var f in _allFonts) list.Add(f.name);
            return list;
        }

        /// <summary>
        /// Matches the name exactly and with case; an empty or unknown name falls back to the first
        /// font in sorted order. Returns null only when no fonts were found.
        /// </summary>
        public static TMP_FontAsset Font(string name)
        {
            LoadFonts();
            if (_allFonts.Count == 0) return null;
            if (!string.IsNullOrEmpty(name))
                foreach (var f in _allFonts) if (f.name == name) return f;
            return _allFonts[0];
        }

        public static int FontVersion(string name) => _fontVer;

        public static void FontChanged()
        {
            _fontVer++;
            _unit.Clear();
        }

        /// <summary>
        /// Measures the preferred height of "Ag" at font size 1 with a temporary TextMeshPro
        /// object. The result is 0.1 if measuring throws or gives 0.0001 or less, and that fallback
        /// is cached as well.
        /// </summary>
        public static float Unit(TMP_FontAsset f)
        {
            string key = f == null ? "" : f.name;
            if (_unit.TryGetValue(key, out float u)) return u;
            u = 0.1f;
            try
            {
                var go = new GameObject("kit_probe");
                go.hideFlags = HideFlags.HideAndDontSave;
                var t = go.AddComponent<TextMeshPro>();
                if (f != null) t.font = f;
                t.fontSize = 1f;
                float h = t.GetPreferredValues("Ag").y;
                if (h > 0.0001f) u = h;
                UnityEngine.Object.Destroy(go);
            }
            catch (Exception) { }
            _unit[key] = u;
            return u;
        }

        /// <summary>Direction for (azimuth, elevation) degrees in HUD space: x right, y up, z forward.</summary>
        public static Vector3 HudPos(float az, float el, float dist)
        {
            // Elevation is negated because a positive X rotation in Unity tilts forward downward.
            // With az 90 and el 0 the result is (dist, 0, 0); with el 90 it is straight up.
            return Quaternion.Euler(-el, az, 0f) * Vector3.forward * dist;
        }

        /// <summary>
        /// Height is HudDist * tan(sizeDeg) and width is that height times aspect. The quad faces
        /// along its direction from the head, then rolls about that axis.
        /// </summary>
        public static void HudImg(Texture tex, float az, float el, float sizeDeg, Color c,
            float roll = 0f, float aspect = 1f, int order = 0)
        {
            Vector3 dir = HudPos(az, el, HudDist);
            float h = HudDist * Mathf.Tan(sizeDeg * Mathf.Deg2Rad);
            Hud.Draw(tex, dir, Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(0f, 0f, roll), h * aspect, h, c, 1, 1, order);
        }

        /// <summary>
        /// Uses the same angle-to-height conversion as HudImg; font, style, spacing and alignment
        /// are passed to the text pool unchanged.
        /// </summary>
        public static void HudText(string text, float az, float el, float heightDeg, Color c,
            float spacing = 0f, string font = null, FontStyles style = FontStyles.Bold, float roll = 0f, bool left = false, int order = 0)
        {
            Vector3 dir = HudPos(az, el, HudDist);
            float h = HudDist * Mathf.Tan(heightDeg * Mathf.Deg2Rad);
            HudTxt.Draw(text, dir, Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(0f, 0f, roll), h, c, spacing, style, font, left, order);
        }

        /// <summary>Fullscreen layer at the lens plane.</summary>
        public static void HudFill(Texture2D tex, Color c, int tx = 1, int ty = 1, float scale = 1f)
        {
            // Fixed in head space 0.35 in front with no rotation, passing 1.6 * scale for both
            // dimensions and tx, ty as tiling.
            float z = 0.35f, half = 1.6f * scale;
            Hud.Draw(tex, new Vector3(0f, 0f, z), Quaternion.identity, half, half, c, tx, ty, 0);
        }

        /// <summary>
        /// Builds the line material once, setting depth test Always, no depth write, no culling and
        /// alpha blending wherever the shader has those properties. With no shader, it returns null
        /// on every call. A surviving pooled line at the counter is reused; otherwise a new one
        /// fills a destroyed slot or is appended, which keeps _linesUsed no greater than
        /// _lines.Count.
        /// </summary>
        private static LineRenderer NextLine(bool through)
        {
            if (_lineMat == null)
            {
                Shader sh = Shader.Find("Hidden/Internal-Colored");
                if (sh == null) sh = Shader.Find("Sprites/Default");
                if (sh == null) return null;
                _lineMat = new Material(sh);
                _lineMat.hideFlags = HideFlags.HideAndDontSave;
                if (_lineMat.HasProperty("_ZTest")) _lineMat.SetInt("_ZTest", (int)CompareFunction.Always);
                if (_lineMat.HasProperty("_ZWrite")) _lineMat.SetInt("_ZWrite", 0);
                if (_lineMat.HasProperty("_Cull")) _lineMat.SetInt("_Cull", 0);
                if (_lineMat.HasProperty("_SrcBlend")) _lineMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                if (_lineMat.HasProperty("_DstBlend")) _lineMat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                _lineMat.renderQueue = 4000;
            }
            if (_linesUsed < _lines.Count && _lines[_linesUsed] != null) return _lines[_linesUsed++];
            var g = new GameObject("kit_line");
            g.hideFlags = HideFlags.HideAndDontSave;
            // Because positions are in world space, parenting here only groups the object and does
            // not move its points.
            g.transform.SetParent(WorldRoot, false);
            var lr = g.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.sharedMaterial = _lineMat;
            lr.numCapVertices = 2; lr.numCornerVertices = 2;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.alignment = LineAlignment.View;
            if (_linesUsed < _lines.Count) _lines[_linesUsed] = lr; else _lines.Add(lr);
            _linesUsed++;
            return lr;
        }

        public static void Line(Vector3 a, Vector3 b, Color c, float w)
        {
            var lr = NextLine(true);
            if (lr == null) return;
            lr.positionCount = 2;
            lr.SetPosition(0, a); lr.SetPosition(1, b);
            lr.startColor = c; lr.endColor = c;
            lr.startWidth = w; lr.endWidth = w;
            // Re-enabling is needed because End or HideAll may have disabled this pooled renderer.
            lr.enabled = true;
        }

        public static void Poly(Vector3[] pts, int count, Color c, float w)
        {
            // Fewer than two points draws nothing; pts must hold at least count entries.
            if (count < 2) return;
            var lr = NextLine(true);
            if (lr == null) return;
            lr.positionCount = count;
            for (int i = 0; i < count; i++) lr.SetPosition(i, pts[i]);
            lr.startColor = c; lr.endColor = c;
            lr.startWidth = w; lr.endWidth = w;
            lr.enabled = true;
        }

        public static void Rect(Vector3 center, Vector3 right, Vector3 up, float hw, float hh, Color c, float w)
        {
            // With unit right and up vectors, hw and hh are half extents; the fifth point repeats
            // the first to close the outline.
            _rect[0] = center - right * hw - up * hh;
            _rect[1] = center + right * hw - up * hh;
            _rect[2] = center + right * hw + up * hh;
            _rect[3] = center - right * hw + up * hh;
            _rect[4] = _rect[0];
            Poly(_rect, 5, c, w);
        }

        public static void Ring(Vector3 center, Vector3 a, Vector3 b, float ra, float rb, Color c, float w)
        {
            const int seg = 28;
            // Runs i from 0 to 28 inclusive, so point 28 at angle 2π coincides with point 0 and
            // closes the ellipse, whose radii are ra along a and rb along b.
            for (int i = 0; i <= seg; i++)
            {
                float ang = i / (float)seg * Mathf.PI * 2f;
                _ring[i] = center + a * (Mathf.Cos(ang) * ra) + b * (Mathf.Sin(ang) * rb);
            }
            Poly(_ring, seg + 1, c, w);
        }

        /// <summary>Line width scaled with distance, clamped.</summary>
        public static float LineW(float dist, float thickness)
        {
            // Thickness 1 at distance 10 gives 0.016; at distance 2 it gives 0.0032, which is
            // raised to the minimum 0.004.
            return Mathf.Clamp(thickness * 0.0016f * dist, 0.004f, 0.25f);
        }

        public static float TextH(float dist, float scale)
        {
            // Distance 10 at scale 1 gives 0.4; at distance 1 the 0.04 is raised to 0.07, and the
            // 1.8 cap is reached at distance 45.
            return Mathf.Clamp(dist * 0.04f * scale, 0.07f, 1.8f);
        }
    }
}
