// Stand-in for Unity (UnityEngine), written for JallaFen: RectTransform layout (anchors, pivot, sizeDelta) and RectTransformUtility. Not Unity's code.
using System;

namespace UnityEngine
{
    // World x/y of a UI element are taken as screen pixels (a Screen Space Overlay canvas with scale 1).
    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition = Vector2.zero;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public enum Axis
        {
            /// <summary>
            /// Unity also defines Horizontal = 0; here only Vertical is declared, so the y axis is
            /// the only one that can be named when calling SetSizeWithCurrentAnchors.
            /// </summary>
            Vertical = 1
        }

        internal void TakeOver(Transform old)
        {
            m_LocalPosition = old.m_LocalPosition;
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            parentInternal = old.parentInternal;
            if (parentInternal != null) parentInternal.children[parentInternal.children.IndexOf(old)] = this;
            foreach (Transform child in old.children)
            {
                children.Add(child);
                child.parentInternal = this;
            }
            old.children.Clear();
            old.parentInternal = null;
            m_AnchoredPosition = new Vector2(old.m_LocalPosition.x, old.m_LocalPosition.y) - AnchorReference();
        }

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set { m_AnchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set { m_AnchorMax = value; }
        }

        public Vector2 anchoredPosition
        {
            get { return m_AnchoredPosition; }
            set { m_AnchoredPosition = value; }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set { m_SizeDelta = value; }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set { m_Pivot = value; }
        }

        // The parent's rect in the parent's local space (nothing when the parent is not a RectTransform).
        private Rect ParentRect()
        {
            if (parentInternal is RectTransform p) return p.rect;
            return new Rect(0f, 0f, 0f, 0f);
        }

        // A root canvas that is not in world space covers the screen, as Unity sizes it.
        private bool IsScreenCanvas()
        {
            if (gameObject == null) return false;
            Canvas canvas = gameObject.GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace) return false;
            return parentInternal == null || parentInternal.GetComponentInParent<Canvas>(true) == null;
        }

        private Vector2 Size()
        {
            Rect parentRect = ParentRect();
            if (IsScreenCanvas())
            {
                return new Vector2(Screen.width, Screen.height);
            }
            return Vector2.Scale(parentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
        }

        // Where anchoredPosition is measured from, in the parent's local space.
        private Vector2 AnchorReference()
        {
            Rect parentRect = ParentRect();
            Vector2 anchor = new Vector2(Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return parentRect.position + Vector2.Scale(parentRect.size, anchor);
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            if (IsScreenCanvas())
            {
                Vector3 centre = new Vector3(Screen.width * m_Pivot.x, Screen.height * m_Pivot.y, 0f);
                Vector3 local = parentInternal == null ? centre : parentInternal.InverseTransformPoint(centre);
                return new Vector3(local.x, local.y, m_LocalPosition.z);
            }
            Vector2 p = AnchorReference() + m_AnchoredPosition;
            return new Vector3(p.x, p.y, m_LocalPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            if (IsScreenCanvas())
            {
                m_LocalPosition.z = value.z;
                return;
            }
            m_LocalPosition.z = value.z;
            m_AnchoredPosition = new Vector2(value.x, value.y) - AnchorReference();
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.x, r.y, 0f);
            fourCornersArray[1] = new Vector3(r.x, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.y, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentRect().size;
            Vector2 s = m_SizeDelta;
            s[i] = size - parentSize[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = s;
        }

    }

    public sealed class RectTransformUtility
    {
        // The screen point as a point in the rect's local plane, along the view direction (+z).
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            // The cam argument is ignored and the ray always runs along +z from the screen point.
            // Unity does this only for a null camera; with a camera it casts that camera's own ray
            // through the screen point.
            Vector3 normal = rect.rotation * Vector3.back;
            Vector3 origin = new Vector3(screenPoint.x, screenPoint.y, -100000f);
            Vector3 direction = Vector3.forward;
            float denom = Vector3.Dot(direction, normal);
            if (Math.Abs(denom) < 1E-6f) return false;
            float t = Vector3.Dot(rect.position - origin, normal) / denom;
            worldPoint = origin + direction * t;
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return RectangleContainsScreenPoint(rect, screenPoint, null);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local)) return false;
            return rect.rect.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }
    }
}
