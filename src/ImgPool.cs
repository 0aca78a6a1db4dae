/*
 * Pools of reusable GameObjects for drawing textured quads and TextMeshPro labels anew each frame.
 * A caller runs Begin, then one Draw per item, then End. Draw hands out slots in call order,
 * creating a GameObject only when a slot is new or its objects were destroyed. End deactivates the
 * slots drawn last pass but not this one, and Hide deactivates them all. Objects hang under the
 * HUD root with local poses when local is set, and under the world root with world poses
 * otherwise.
 */
using System.Collections.Generic;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Vitals;

/// <summary>
/// One textured quad per entry, scaled by width and height from its 1x1
/// mesh; the quad may tile the texture tx by ty times. A mesh per distinct
/// tile count keeps the UVs right.
/// </summary>
internal sealed class ImgPool
{
    /// <summary>
    /// Parallel lists indexed by slot. _meshKeys holds the tile key of the mesh assigned to that
    /// slot, or -1 before any is assigned.
    /// </summary>
    private readonly List<GameObject> _objects = new List<GameObject>();
    private readonly List<MeshRenderer> _renderers = new List<MeshRenderer>();
    private readonly List<MeshFilter> _filters = new List<MeshFilter>();
    private readonly List<int> _meshKeys = new List<int>();
    private readonly bool _local, _through;
    /// <summary>
    /// _used counts draws since Begin. _usedLast is that count at the previous End, which bounds
    /// the range End must deactivate.
    /// </summary>
    private int _used, _usedLast;

    public ImgPool(bool local, bool through) { _local = local; _through = through; }
    public void Begin() { _used = 0; }
    public void End()
    {
        // With 5 drawn last pass and 3 this pass, slots 3 and 4 are deactivated. They are kept for
        // reuse rather than destroyed.
        for (int i = _used; i < _usedLast && i < _objects.Count; i++)
            if (_objects[i] != null) _objects[i].SetActive(false);
        _usedLast = _used;
    }
    /// <summary>
    /// Zeroing _used first makes End deactivate every slot drawn in the last pass.
    /// </summary>
    public void Hide() { _used = 0; End(); }

    public void Draw(Texture tex, Vector3 pos, Quaternion rot, float w, float h,
        Color c, int tx = 1, int ty = 1, int order = 0)
    {
        // A missing texture falls back to white, so the quad shows as plain color.
        if (tex == null) tex = ModAssets.White;
        Material m = DrawKit.GetMaterial(_through);
        // Returning before a slot is claimed means a missing material consumes no slot.
        if (m == null) return;
        int i = _used++;
        // A Unity object that has been destroyed compares equal to null, so a slot that was
        // destroyed elsewhere is rebuilt here.
        if (i >= _objects.Count || _objects[i] == null || _renderers[i] == null || _filters[i] == null)
        {
            var go = new GameObject("kit_img");
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.SetParent(_local ? DrawKit.HudRoot : DrawKit.WorldRoot, false);
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // A rebuilt slot resets its key to -1 so the mesh is assigned below.
            if (i < _objects.Count) { _objects[i] = go; _filters[i] = mf; _renderers[i] = mr; _meshKeys[i] = -1; }
            else { _objects.Add(go); _filters.Add(mf); _renderers.Add(mr); _meshKeys.Add(-1); }
        }
        // For example, tx 2 and ty 3 give key 2003. The mesh is only swapped when the key changes.
        int key = tx * 1000 + ty;
        if (_meshKeys[i] != key) { _filters[i].sharedMesh = DrawKit.Quad(tx, ty); _meshKeys[i] = key; }
        Transform t = _objects[i].transform;
        if (_local) { t.localPosition = pos; t.localRotation = rot; }
        else t.SetPositionAndRotation(pos, rot);
        // The mesh is 1x1, so this scale makes the quad w by h units.
        t.localScale = new Vector3(w, h, 1f);
        // The property block is shared across draws, so texture and colors are set on every call
        // before being applied to this renderer.
        DrawKit.PropertyBlock.SetTexture("_MainTex", tex);
        DrawKit.PropertyBlock.SetColor("_Color", c);
        DrawKit.PropertyBlock.SetColor("_RendererColor", c);
        _renderers[i].SetPropertyBlock(DrawKit.PropertyBlock);
        _renderers[i].sortingOrder = order;
        if (!_objects[i].activeSelf) _objects[i].SetActive(true);
    }
}

/// <summary>
/// One TextMeshPro per draw, centered on pos or anchored by its left edge.
/// </summary>
internal sealed class TextPool
{
    /// <summary>
    /// Slot keeps the last applied text, spacing and font version so unchanged values skip
    /// TextMeshPro updates. The 999 and -1 defaults force the first apply.
    /// </summary>
    private sealed class Slot
    {
        public GameObject Root;
        public TextMeshPro Label;
        public string Last;
        public Material Mat;
        public float Spacing = 999f;
        public int Version = -1;
    }
    private readonly List<Slot> _slots = new List<Slot>();
    private readonly bool _local, _through;
    private int _used, _usedLast;

    public TextPool(bool local, bool through) { _local = local; _through = through; }
    public void Begin() { _used = 0; }
    public void End()
    {
        for (int i = _used; i < _usedLast && i < _slots.Count; i++)
            if (_slots[i].Root != null) _slots[i].Root.SetActive(false);
        _usedLast = _used;
    }
    public void Hide() { _used = 0; End(); }

    /// <summary>Re-apply the depth test and render queue to every label.</summary>
    public void ApplyDepth() { foreach (Slot s in _slots) Depth(s); }
    /// <summary>
    /// Errors are swallowed, and the depth test is only set on materials that expose _ZTestMode.
    /// </summary>
    private void Depth(Slot s)
    {
        try
        {
            if (s.Mat == null) return;
            // 4000 is the Overlay queue, and 3500 comes after the transparent queue.
            int test = (int)(_through ? CompareFunction.Always : CompareFunction.LessEqual);
            if (s.Mat.HasProperty("_ZTestMode")) s.Mat.SetInt("_ZTestMode", test);
            s.Mat.renderQueue = _through ? 4000 : 3500;
        }
        catch (System.Exception) { }
    }

    /// <summary>
    /// height is the glyph em in meters; left anchors the left edge at pos
    /// instead of centering the text on it.
    /// </summary>
    public void Draw(string text, Vector3 pos, Quaternion rot, float height,
        Color c, float spacing = 0f, FontStyles style = FontStyles.Bold,
        string font = null, bool left = false, int order = 0)
    {
        // Empty text returns before claiming a slot, so it takes no label.
        if (string.IsNullOrEmpty(text)) return;
        int i = _used++;
        if (i >= _slots.Count || _slots[i] == null || _slots[i].Root == null || _slots[i].Label == null)
        {
            var go = new GameObject("kit_text");
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.SetParent(_local ? DrawKit.HudRoot : DrawKit.WorldRoot, false);
            var tm = go.AddComponent<TextMeshPro>();
            tm.enableWordWrapping = false;
            tm.richText = true;
            tm.alignment = TextAlignmentOptions.Center;
            // Font size 1 is the base that the scale below multiplies up to the wanted height.
            tm.fontSize = 1f;
            tm.rectTransform.sizeDelta = new Vector2(40f, 4f);
            var sl = new Slot { Root = go, Label = tm };
            // If reading the material throws, Mat stays null and Depth does nothing for this slot.
            try { sl.Mat = tm.fontMaterial; } catch (System.Exception) { }
            Depth(sl);
            if (i < _slots.Count) _slots[i] = sl; else _slots.Add(sl);
        }
        Slot s = _slots[i];
        TMP_FontAsset f = DrawKit.Font(font);
        int fv = DrawKit.FontVersion(font);
        // The font is only reassigned when one is found and its version changed. A null font keeps
        // the current one.
        if (f != null && s.Version != fv)
        {
            s.Label.font = f;
            s.Version = fv;
        }
        if (s.Last != text) { s.Label.text = text; s.Last = text; }
        // Changes under 0.01 are ignored, to avoid needless updates.
        if (Mathf.Abs(s.Spacing - spacing) > 0.01f)
        {
            s.Label.characterSpacing = spacing;
            s.Spacing = spacing;
        }
        s.Label.fontStyle = style;
        s.Label.sortingOrder = order;
        s.Label.color = c;
        s.Label.alignment = left ? TextAlignmentOptions.Left : TextAlignmentOptions.Center;
        // A pivot x of 0 puts the left edge at pos. A pivot x of 0.5 centers the text on it.
        s.Label.rectTransform.pivot = left ? new Vector2(0f, 0.5f) : new Vector2(0.5f, 0.5f);
        Transform t = s.Root.transform;
        if (_local) { t.localPosition = pos; t.localRotation = rot; }
        else t.SetPositionAndRotation(pos, rot);
        // If Unit returned 0.5, a height of 0.05 would give a scale of 0.1.
        t.localScale = Vector3.one * (height / DrawKit.Unit(f));
        if (!s.Root.activeSelf) s.Root.SetActive(true);
    }
}
