/*
 * Builds inventory UI widgets at runtime, copying look and font from the game's own controls.
 * NativeUi makes panels, labels, buttons, a numeric quantity field and a search field, and reuses
 * the last seen font when no template font is given. NativeFilterStrip lays out a search field
 * above one or two rows of icon buttons. It can borrow an existing search field and put it back
 * when destroyed. Each keystroke or category click reports the search text and the selected
 * category index through the callback given to Build. Until Build runs, icon refresh and
 * notifications do nothing.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AllaRio.CoreInventory;

public static class NativeUi
{
    /// <summary>
    /// These are cached from the last template that had a font, or from the first loaded TMP_Text
    /// found, so later calls without a template still get a game font.
    /// </summary>
    static TMP_FontAsset fallbackFont;
    static Material fallbackMaterial;
    static void ApplyFont(TMP_Text target, TMP_Text template)
    {
        if (template && template.font)
        {
            target.font = template.font;
            target.fontSharedMaterial = template.fontSharedMaterial;
            fallbackFont = template.font;
            fallbackMaterial = template.fontSharedMaterial;
            return;
        }
        // Resources.FindObjectsOfTypeAll scans every loaded TMP_Text, including inactive ones, so
        // this scan runs only while no fallback is cached.
        if (!fallbackFont)
            foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                if (t && t.font) { fallbackFont = t.font; fallbackMaterial = t.fontSharedMaterial; break; }
        if (fallbackFont) target.font = fallbackFont;
        if (fallbackMaterial) target.fontSharedMaterial = fallbackMaterial;
    }
    public static RectTransform Panel(Transform parent, string name, Vector2 size)
    {
        // SetParent with worldPositionStays false keeps the local layout values instead of
        // preserving the world position under the new parent.
        var o = new GameObject(name, typeof(RectTransform), typeof(Image)); o.transform.SetParent(parent, false);
        RectTransform r = (RectTransform)o.transform; r.sizeDelta = size; o.GetComponent<Image>().color = new Color(.1f, .1f, .1f, .95f); return r;
    }
    public static TMP_Text Text(Transform parent, TMP_Text template, string text, Vector2 size)
    {
        // The object starts inactive so the TextMeshPro component gets its font and text before it
        // first enables; it is activated at the end.
        var o = new GameObject("Label", typeof(RectTransform)); o.SetActive(false); o.transform.SetParent(parent, false);
        // With raycastTarget off, clicks pass through the label to any button underneath.
        TextMeshProUGUI t = o.AddComponent<TextMeshProUGUI>(); ApplyFont(t, template); t.fontSize = 15f; t.color = Color.white; t.alignment = TextAlignmentOptions.Center; t.text = text; t.raycastTarget = false;
        ((RectTransform)o.transform).sizeDelta = size; o.SetActive(true);
        return t;
    }
    public static Button Button(Transform parent, TMP_Text font, string text, Vector2 size, Action click)
    {
        // The panel is named after the button text, and its default dark fill is replaced by a
        // brown one.
        RectTransform r = Panel(parent, text, size); Image image = r.GetComponent<Image>(); image.color = new Color(.24f, .21f, .16f, 1f);
        Button b = r.gameObject.AddComponent<Button>(); b.targetGraphic = image; TMP_Text label = Text(r, font, text, size); label.rectTransform.anchoredPosition = Vector2.zero; b.onClick.AddListener(() => click());
        return b;
    }
    public static Button CloneButton(Button template, Transform parent, string name, Vector2 size, Action click)
    {
        // Assigning a fresh ButtonClickedEvent drops the listeners copied from the template, so
        // only click runs.
        Button b = UnityEngine.Object.Instantiate(template, parent, false); b.name = name; b.onClick = new Button.ButtonClickedEvent(); b.onClick.AddListener(() => click());
        // Recentres the clone and resets its scale and rotation, overriding the anchoring the
        // template had in its own layout.
        RectTransform r = (RectTransform)b.transform; r.anchorMin = r.anchorMax = new Vector2(.5f, .5f); r.pivot = new Vector2(.5f, .5f); r.anchoredPosition = Vector2.zero; r.sizeDelta = size; r.localScale = Vector3.one; r.localRotation = Quaternion.identity;
        // Clears the gamepad bindings and hides the hints on the copy, so the clone does not react
        // to the template's controller key.
        foreach (UIGamePad pad in b.GetComponentsInChildren<UIGamePad>(true)) { pad.m_zinputKey = ""; pad.m_keyCode = KeyCode.None; if (pad.m_hint) pad.m_hint.SetActive(false); }
        return b;
    }
    /// <summary>
    /// Covers every TMP_Text under the button, including inactive ones.
    /// </summary>
    public static void SetButtonText(Button button, string value) { foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true)) text.text = value; }
    public static TMP_InputField NumberInput(Button template, Transform parent, TMP_Text font, Vector2 size, Action<string> ended)
    {
        // Built by hand: a background image, a masked text area and a TextMeshPro text component,
        // all wired into one TMP_InputField.
        GameObject o = new GameObject("CoreQuantityInput", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
        o.transform.SetParent(parent, false); RectTransform r = (RectTransform)o.transform; r.sizeDelta = size;
        Image templateImage = template.GetComponent<Image>(), image = o.GetComponent<Image>();
        if (templateImage) { image.sprite = templateImage.sprite; image.type = templateImage.type; image.color = templateImage.color; }
        GameObject area = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D)); area.transform.SetParent(r, false);
        // Insets the text area 5 px horizontally and 2 px vertically; RectMask2D clips text that
        // overflows.
        RectTransform areaRect = (RectTransform)area.transform; areaRect.anchorMin = Vector2.zero; areaRect.anchorMax = Vector2.one; areaRect.offsetMin = new Vector2(5f, 2f); areaRect.offsetMax = new Vector2(-5f, -2f);
        GameObject textObject = new GameObject("Text", typeof(RectTransform)); textObject.SetActive(false); textObject.transform.SetParent(areaRect, false);
        TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>(); ApplyFont(text, font); text.fontSize = font.fontSize; text.color = font.color; text.alignment = TextAlignmentOptions.Center;
        RectTransform textRect = text.rectTransform; textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one; textRect.offsetMin = textRect.offsetMax = Vector2.zero;
        textObject.SetActive(true);
        // IntegerNumber content with a limit of 4 characters allows values up to 9999.
        TMP_InputField input = o.GetComponent<TMP_InputField>(); input.textComponent = text; input.textViewport = areaRect; input.contentType = TMP_InputField.ContentType.IntegerNumber; input.characterLimit = 4; input.lineType = TMP_InputField.LineType.SingleLine;
        // The object must carry exactly one Selectable, the input field itself; otherwise it is
        // destroyed and an exception is thrown.
        if (o.GetComponents<Selectable>().Length != 1) { UnityEngine.Object.Destroy(o); throw new InvalidOperationException("Quantity input must contain exactly one Selectable."); }
        // Starts at "1". ended receives the text only when editing ends, not on each keystroke.
        input.text = "1"; input.onEndEdit.AddListener(value => ended(value));
        return input;
    }
    public static TMP_InputField Search(Transform parent, Button buttonTemplate, TMP_Text template, Vector2 size, Action<string> changed)
    {
        GameObject o = new GameObject("Search", typeof(RectTransform), typeof(Image)); o.transform.SetParent(parent, false); RectTransform r = (RectTransform)o.transform; r.sizeDelta = size;
        Image templateImage = buttonTemplate.GetComponent<Image>(), image = o.GetComponent<Image>();
        if (templateImage) { image.sprite = templateImage.sprite; image.type = templateImage.type; image.color = templateImage.color; }
        TMP_InputField input = r.gameObject.AddComponent<TMP_InputField>();
        // Text and placeholder are 16 px narrower and 2 px shorter than the box, and left-aligned.
        TMP_Text field = Text(r, template, "", size - new Vector2(16f, 2f)); field.alignment = TextAlignmentOptions.Left;
        TMP_Text placeholder = Text(r, template, "Rechercher…", size - new Vector2(16f, 2f)); placeholder.color = Color.gray; placeholder.alignment = TextAlignmentOptions.Left;
        // The field's own rect serves as the viewport, and input is capped at 100 characters.
        input.textComponent = field; input.textViewport = r; input.placeholder = placeholder; input.characterLimit = 100;
        // changed fires on every edit, unlike NativeUi.NumberInput, which reports only when
        // editing ends.
        input.onValueChanged.AddListener(value => changed(value));
        return input;
    }
    public static void Position(Component component, float x, float y) { ((RectTransform)component.transform).anchoredPosition = new Vector2(x, y); }
}

public sealed class NativeFilterStrip : MonoBehaviour
{
    TMP_InputField search;
    Action<string, int> changed;
    Func<int, Sprite> iconProvider;
    readonly Dictionary<Image, int> icons = new();
    int selected = -1;
    /// <summary>
    /// The borrowed* fields record the borrowed search field's original parent, sibling index and
    /// rect layout so OnDestroy can restore them.
    /// </summary>
    Transform borrowedParent;
    int borrowedSibling = -1;
    Vector2 borrowedPosition;
    Vector2 borrowedSize;
    Vector2 borrowedAnchorMin;
    Vector2 borrowedAnchorMax;
    Vector2 borrowedPivot;
    UnityEngine.Events.UnityAction<string> searchListener;
    float nextIconRefresh;
    public bool IsTyping => search && search.isFocused;
    public float Height => 94f;
    /// <summary>
    /// The first firstRow labels go on row 0 and the rest on row 1; columns only sets the cell
    /// width.
    /// </summary>
    public void Build(InventoryGui gui, float width, string[] labels, Func<int, Sprite> icon, Action<string, int> onChanged, TMP_InputField existingSearch = null, int firstRow = 11, int columns = 12)
    {
        // Throws before changing any state when the craft button or recipe name template is
        // missing.
        if (!gui || !gui.m_craftButton || !gui.m_recipeName) throw new InvalidOperationException("Native filter templates unavailable.");
        changed = onChanged;
        iconProvider = icon;
        RectTransform root = (RectTransform)transform; root.sizeDelta = new Vector2(width, Height);
        search = existingSearch;
        if (existingSearch)
        {
            RectTransform field = existingSearch.transform as RectTransform;
            borrowedParent = existingSearch.transform.parent;
            borrowedSibling = existingSearch.transform.GetSiblingIndex();
            borrowedPosition = field.anchoredPosition;
            borrowedSize = field.sizeDelta;
            borrowedAnchorMin = field.anchorMin;
            borrowedAnchorMax = field.anchorMax;
            borrowedPivot = field.pivot;
            existingSearch.transform.SetParent(root, false);
            // The listener is kept in a field so OnDestroy can remove exactly this one.
            searchListener = value => Notify(value);
            existingSearch.onValueChanged.AddListener(searchListener);
        }
        else search = NativeUi.Search(root, gui.m_craftButton, gui.m_recipeName, new Vector2(width, 26f), value => Notify(value));
        RectTransform searchRect = (RectTransform)search.transform;
        searchRect.anchorMin = searchRect.anchorMax = new Vector2(.5f, 1f); searchRect.pivot = new Vector2(.5f, 1f); searchRect.anchoredPosition = Vector2.zero;
        // Cell width is width divided by columns, and button height is the cell clamped to 28–34.
        // Example: width 360 and 12 columns give cell 30 and size 30.
        float cell = width / columns, size = Mathf.Clamp(cell, 28f, 34f);
        for (int i = 0; i < labels.Length; i++)
        {
            // Example with 14 labels and firstRow 11: indices 0–10 fill row 0 (rowCount 11), and
            // 11–13 land on row 1 as columns 0–2 (rowCount 3). Each row is centred by firstX; with
            // width 360 and cell 30, row 1 starts at (360−90)/2 = 135.
            int index = i, row = i < firstRow ? 0 : 1, column = row == 0 ? i : i - firstRow;
            int rowCount = row == 0 ? Mathf.Min(firstRow, labels.Length) : labels.Length - firstRow;
            float firstX = (width - rowCount * cell) * .5f;
            Button b = NativeUi.CloneButton(gui.m_craftButton, root, "CoreFilter" + i, new Vector2(cell, size), () => Select(index));
            // Buttons are anchored top-left. Row 0 sits 31 px below the top, under the search
            // field, and row 1 sits one button height lower.
            RectTransform r = (RectTransform)b.transform; r.anchorMin = r.anchorMax = new Vector2(0f, 1f); r.pivot = new Vector2(0f, 1f); r.anchoredPosition = new Vector2(firstX + column * cell, -31f - row * size);
            // The template's caption is hidden because the icon replaces it.
            foreach (TMP_Text text in b.GetComponentsInChildren<TMP_Text>(true)) text.gameObject.SetActive(false);
            GameObject o = new GameObject("CategoryIcon", typeof(RectTransform), typeof(Image)); o.transform.SetParent(b.transform, false);
            // enabled uses the UnityEngine.Object bool conversion, which hides the Image while no
            // sprite is available yet.
            Image image = o.GetComponent<Image>(); image.sprite = icon(i); image.enabled = image.sprite; image.raycastTarget = false; image.preserveAspect = true;
            ((RectTransform)o.transform).sizeDelta = new Vector2(size - 3f, size - 3f);
            // Maps each icon to its label index, for icon refresh and selection highlighting.
            icons.Add(image, i);
            UITooltip template = gui.m_recipeElementPrefab ? gui.m_recipeElementPrefab.GetComponentInChildren<UITooltip>(true) : null;
            // A tooltip showing the label is added only when the recipe element prefab supplies a
            // tooltip template.
            if (template && template.m_tooltipPrefab) { UITooltip tooltip = b.gameObject.AddComponent<UITooltip>(); tooltip.m_tooltipPrefab = template.m_tooltipPrefab; tooltip.m_topic = labels[i]; }
        }
        // Moving the search field to the last sibling makes it draw above the buttons.
        search.transform.SetAsLastSibling();
        RefreshSelection();
    }
    void OnEnable() => RefreshIcons(true);
    /// <summary>
    /// Polls at most once per second of unscaled time, so it keeps working while game time is
    /// paused.
    /// </summary>
    void Update() { if (Time.unscaledTime >= nextIconRefresh) RefreshIcons(false); }
    void RefreshIcons(bool force)
    {
        // The next check is one second away; below, it is pushed to infinity once every icon has a
        // sprite, which stops polling until OnEnable forces a refresh.
        nextIconRefresh = Time.unscaledTime + 1f;
        if (iconProvider == null) return;
        bool missing = false;
        foreach (KeyValuePair<Image, int> entry in icons)
        {
            Image image = entry.Key;
            if (!image) continue;
            // A forced refresh replaces every sprite; otherwise only empty ones are requested
            // again.
            if (force || !image.sprite) image.sprite = iconProvider(entry.Value);
            image.enabled = image.sprite;
            if (!image.sprite) missing = true;
        }
        if (!missing) nextIconRefresh = float.PositiveInfinity;
    }
    void OnDestroy()
    {
        // Only a borrowed field is restored; a search field this strip created has no borrowed
        // parent and is left alone.
        if (!search || !borrowedParent) return;
        if (searchListener != null) search.onValueChanged.RemoveListener(searchListener);
        RectTransform field = search.transform as RectTransform;
        search.transform.SetParent(borrowedParent, false);
        field.anchorMin = borrowedAnchorMin; field.anchorMax = borrowedAnchorMax; field.pivot = borrowedPivot;
        field.anchoredPosition = borrowedPosition; field.sizeDelta = borrowedSize;
        // The sibling index is restored after reparenting, because SetParent places the field
        // last.
        if (borrowedSibling >= 0) search.transform.SetSiblingIndex(borrowedSibling);
    }
    /// <summary>
    /// Clicking the selected category again clears the selection to -1, then notifies with the
    /// current search text.
    /// </summary>
    void Select(int index) { selected = selected == index ? -1 : index; RefreshSelection(); Notify(search ? search.text : ""); }
    /// <summary>
    /// Null text becomes an empty string, and category -1 means none is selected.
    /// </summary>
    void Notify(string value) { changed?.Invoke(value ?? "", selected); }
    /// <summary>
    /// The selected icon is tinted orange-yellow and the others white.
    /// </summary>
    void RefreshSelection() { foreach (var p in icons) if (p.Key) p.Key.color = p.Value == selected ? new Color(1f, .72f, .22f, 1f) : Color.white; }
}
