/*
 * Lets the player drag a UI window with the left mouse button, keeps it inside the screen, and
 * shrinks it to fit when scaling is allowed. Positions are kept as fractions of the visible area
 * in a static table keyed by name, so windows sharing a key reopen at the same relative spot.
 * Initialize must run first to bind the target. RestorePosition, Resize and OnDrag all place the
 * window through FitAndClamp, which scales it, clamps it and records the result.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace JallaFen;

public sealed class WindowDrag : MonoBehaviour,
    IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private static readonly Dictionary<string, Vector2> Centers = new();
    private string positionKey;
    private Vector2 savedCenter;
    private bool scaleToFit;
    private Vector3 baseScale;
    private RectTransform window;
    private RectTransform parent;
    private Canvas canvas;
    private Vector2 grabOffset;
    private bool dragging;
    private int lastWidth, lastHeight; private float lastScale;

    /// <summary>
    /// Overlay canvases need a null camera for RectTransformUtility conversions; other render modes
    /// use the canvas camera.
    /// </summary>
    private Camera EventCamera =>
        canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;

    internal void Initialize(RectTransform target, string key = "application", bool allowScaling = true)
    {
        positionKey = key;
        scaleToFit = allowScaling;
        if (!Centers.TryGetValue(key, out savedCenter))
            savedCenter = new(key == "collection" ? 0.4f : key == "particles" ? 0.44f : 0.76f, key == "particles" ? 0.6f : 0.53f);
        window = target;
        parent = target.parent as RectTransform;
        baseScale = target.localScale;
        canvas = target.GetComponentInParent<Canvas>();
        if (canvas) canvas = canvas.rootCanvas;
        RestorePosition();
    }

    private bool Viewport(out Rect bounds)
    {
        bounds = default;
        if (!window || !parent) return false;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parent, Vector2.zero, EventCamera, out Vector2 minimum)
            || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parent, new Vector2(Screen.width, Screen.height), EventCamera, out Vector2 maximum))
            return false;
        // The screen corners are mapped into the parent's local space and inset by 8 units on each
        // side; this fails if either conversion fails or no area is left.
        bounds = Rect.MinMaxRect(minimum.x + 8f, minimum.y + 8f, maximum.x - 8f, maximum.y - 8f);
        return bounds.width > 0f && bounds.height > 0f;
    }

    private void FitAndClamp(Vector2 center, Rect bounds)
    {
        Vector2 extent = new(window.rect.width * baseScale.x, window.rect.height * baseScale.y);
        // Scale only shrinks: a window 800 wide with base scale 1 in bounds 600 wide (height
        // fitting) gets 0.75, while one that already fits stays at 1.
        float scale = scaleToFit ? Mathf.Min(1f, Mathf.Min(bounds.width / extent.x, bounds.height / extent.y)) : 1f;
        window.localScale = new(baseScale.x * scale, baseScale.y * scale, baseScale.z);
        Vector2 halfExtent = extent * (scale * 0.5f);
        // When the window is still too wide, which is possible with scaling off, it is centered
        // horizontally; when too tall, its top edge is pinned to the top of the bounds.
        center.x = halfExtent.x * 2f <= bounds.width
            ? Mathf.Clamp(center.x, bounds.xMin + halfExtent.x, bounds.xMax - halfExtent.x)
            : bounds.center.x;
        center.y = halfExtent.y * 2f <= bounds.height
            ? Mathf.Clamp(center.y, bounds.yMin + halfExtent.y, bounds.yMax - halfExtent.y)
            : bounds.yMax - halfExtent.y;
        window.localPosition = new(center.x, center.y, 0f);
        // Stored back as a fraction so later restores land at the same relative spot.
        savedCenter = new((center.x - bounds.xMin) / bounds.width,
            (center.y - bounds.yMin) / bounds.height);
        Centers[positionKey] = savedCenter;
    }

    private void RestorePosition()
    {
        if (Viewport(out Rect bounds))
            FitAndClamp(new Vector2(
                bounds.xMin + bounds.width * savedCenter.x,
                bounds.yMin + bounds.height * savedCenter.y), bounds);
        lastWidth = Screen.width; lastHeight = Screen.height;
        lastScale = canvas ? canvas.scaleFactor : 1f;
    }

    internal void CheckScreenSize()
    {
        if (Screen.width != lastWidth || Screen.height != lastHeight
            || (canvas ? canvas.scaleFactor : 1f) != lastScale)
        {
            // A drag in progress is cancelled because its grab offset belongs to the old layout.
            dragging = false;
            RestorePosition();
        }
    }

    internal void Resize(Vector2 size)
    {
        if (!window || window.sizeDelta == size) return;
        // The top edge is measured before the size changes and held fixed: with the top at 300,
        // new height 400 and scale 1, the new center is 100. newScale repeats FitAndClamp's
        // formula so this center matches the height it applies.
        float top = window.localPosition.y + window.rect.height * window.localScale.y * 0.5f;
        window.sizeDelta = size;
        if (!Viewport(out Rect bounds)) return;
        float newScale = scaleToFit
            ? Mathf.Min(1f, Mathf.Min(bounds.width / (size.x * baseScale.x),
                bounds.height / (size.y * baseScale.y)))
            : 1f;
        dragging = false;
        FitAndClamp(new Vector2(window.localPosition.x,
            top - size.y * baseScale.y * newScale * 0.5f), bounds);
    }

    internal bool Contains(Vector2 screenPoint) =>
        window && window.gameObject.activeInHierarchy
        && RectTransformUtility.RectangleContainsScreenPoint(
            window, screenPoint, EventCamera);

    public void OnBeginDrag(PointerEventData data)
    {
        dragging = false;
        // Refused for other buttons, when UiSafety disallows it, or while Native.DragItem returns
        // something for the inventory GUI; dragging is reset first so a refused attempt leaves no
        // stale drag.
        if (data.button != PointerEventData.InputButton.Left || !UiSafety.Allowed()
            || (InventoryGui.instance && Native.DragItem(InventoryGui.instance) != null)) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parent, data.position, EventCamera, out Vector2 local)) return;
        // The pointer offset stops the window jumping to the pointer, and SetAsLastSibling draws
        // it above its siblings.
        grabOffset = (Vector2)window.localPosition - local;
        dragging = true;
        window.SetAsLastSibling();
        data.Use();
    }

    public void OnDrag(PointerEventData data)
    {
        if (!dragging || !window) return;
        if (!UiSafety.Allowed()) { dragging = false; return; }
        if (Viewport(out Rect bounds)
            && RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parent, data.position, EventCamera, out Vector2 local))
            FitAndClamp(local + grabOffset, bounds);
        data.Use();
    }

    public void OnEndDrag(PointerEventData data) => dragging = false;
}
