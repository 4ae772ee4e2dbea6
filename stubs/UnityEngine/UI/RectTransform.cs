// Stand-in for Unity's RectTransform and RectTransformUtility (UnityEngine): anchored layout with real rect maths; a root screen-space canvas spans the Screen.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _anchoredPosition;
        private bool _writing;
        private bool _localMovedLast;
        private Vector3 _syncedLocal;

        public enum Edge { Left, Right, Top, Bottom }

        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin
        {
            get => _anchorMin;
            set => Change(() => _anchorMin = value);
        }

        public Vector2 anchorMax
        {
            get => _anchorMax;
            set => Change(() => _anchorMax = value);
        }

        public Vector2 pivot
        {
            get => _pivot;
            set => Change(() => _pivot = value);
        }

        public Vector2 sizeDelta
        {
            get => _sizeDelta;
            set => Change(() => _sizeDelta = value);
        }

        public Vector2 anchoredPosition
        {
            get => _anchoredPosition;
            set => Change(() => _anchoredPosition = value);
        }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(_anchoredPosition.x, _anchoredPosition.y, localPosition.z);
            set
            {
                _localPosition = new Vector3(_localPosition.x, _localPosition.y, value.z);
                anchoredPosition = new Vector2(value.x, value.y);
            }
        }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 change = value - offsetMin;
                Change(() =>
                {
                    _sizeDelta -= change;
                    _anchoredPosition += Vector2.Scale(change, Vector2.one - _pivot);
                });
            }
        }

        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 change = value - offsetMax;
                Change(() =>
                {
                    _sizeDelta += change;
                    _anchoredPosition += Vector2.Scale(change, _pivot);
                });
            }
        }

        // The rectangle in this transform's own space: the pivot sits at the origin.
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentRect().size;
            Vector2 delta = _sizeDelta;
            delta[i] = size - parentSize[i] * (_anchorMax[i] - _anchorMin[i]);
            sizeDelta = delta;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int i = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            Change(() =>
            {
                float anchor = end ? 1f : 0f;
                _anchorMin[i] = anchor;
                _anchorMax[i] = anchor;
                _sizeDelta[i] = size;
                _anchoredPosition[i] = end ? -inset - size * (1f - _pivot[i]) : inset + size * _pivot[i];
            });
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 toWorld = localToWorldMatrix;
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = toWorld.MultiplyPoint3x4(fourCornersArray[i]);
            }
        }

        public void ForceUpdateRectTransforms() => Layout();

        // Someone moved the transform itself (localPosition, position, SetParent keeping the world pose):
        // the anchored position follows it.
        protected override void OnTransformChanged()
        {
            _localMovedLast = false;
            if (_writing || DrivenByCanvas())
            {
                return;
            }
            if (_localPosition.x != _syncedLocal.x || _localPosition.y != _syncedLocal.y)
            {
                _anchoredPosition = new Vector2(_localPosition.x, _localPosition.y) - AnchorReference();
                _syncedLocal = _localPosition;
                _localMovedLast = true;
            }
        }

        // A new parent: unless the move changed the local position (SetParent keeping the world pose),
        // the anchored layout is kept and placed inside the new parent, like Unity.
        protected override void OnParentChanged()
        {
            if (!_localMovedLast)
            {
                Layout();
            }
            else
            {
                LayoutChildren();
            }
            _localMovedLast = false;
        }

        internal void Layout()
        {
            if (!DrivenByCanvas())
            {
                Vector2 at = AnchorReference() + _anchoredPosition;
                _writing = true;
                try
                {
                    localPosition = new Vector3(at.x, at.y, _localPosition.z);
                    _syncedLocal = _localPosition;
                }
                finally
                {
                    _writing = false;
                }
            }
            LayoutChildren();
        }

        private void Change(System.Action apply)
        {
            // Only positions are recomputed on a change, unlike Unity, which also sends
            // OnRectTransformDimensionsChange to the object's components, so that a Graphic marks
            // its mesh dirty.
            apply();
            Layout();
        }

        private void LayoutChildren()
        {
            foreach (Transform child in _children)
            {
                if (child is RectTransform rt)
                {
                    rt.Layout();
                }
            }
        }

        private Vector2 Size()
        {
            Canvas canvas = RootCanvasHere();
            if (canvas != null)
            {
                float scale = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                return new Vector2(Screen.width / scale, Screen.height / scale);
            }
            Vector2 parentSize = ParentRect().size;
            return Vector2.Scale(parentSize, _anchorMax - _anchorMin) + _sizeDelta;
        }

        private Rect ParentRect() => _parent is RectTransform parentRect ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorReference()
        {
            Rect parent = ParentRect();
            Vector2 anchor = _anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot);
            return parent.min + Vector2.Scale(parent.size, anchor);
        }

        private bool DrivenByCanvas() => RootCanvasHere() != null;

        // A root canvas in a screen-space mode is placed and sized by the canvas itself.
        private Canvas RootCanvasHere()
        {
            if (_gameObject == null)
            {
                return null;
            }
            Canvas canvas = _gameObject.GetComponent<Canvas>();
            return canvas != null && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace ? canvas : null;
        }
    }

    public static class RectTransformUtility
    {
        // Where a screen point meets the rectangle's plane, in the rectangle's local space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world))
            {
                return false;
            }
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Ray ray = ScreenPointToRay(cam, screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float facing = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(facing) < 1e-6f)
            {
                return false;
            }
            // An intersection behind the ray's origin still returns true here with a negative
            // distance, unlike Unity's version, which is built on Plane.Raycast and returns false
            // then.
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / facing;
            worldPoint = ray.origin + ray.direction * distance;
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }

        // Overlay canvases (no camera) are laid out in screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null)
            {
                return new Vector2(worldPoint.x, worldPoint.y);
            }
            Vector3 screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }

        private static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null)
            {
                return cam.ScreenPointToRay(screenPos);
            }
            return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
        }
    }
}
