// Stand-in for Unity's UI: canvases, canvas groups and the graphics drawn on them. Nothing is drawn;
// what a graphic would show (colour, texture, alpha) is kept for the host to read.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public class Sprite : Object { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class CanvasScaler : MonoBehaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        public bool raycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }
}
