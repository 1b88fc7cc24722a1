// Stand-in for the engine's canvas types (Canvas, RenderMode, AdditionalCanvasShaderChannels,
// CanvasRenderer in UnityEngine; CanvasScaler, GraphicRaycaster in UnityEngine.UI). Nothing is drawn
// or laid out: each keeps the settings it is given.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        None = 0,
        TexCoord1 = 1,
        TexCoord2 = 2,
        TexCoord3 = 4,
        Normal = 8,
        Tangent = 16
    }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode;
        [SerializeField] private bool m_OverrideSorting;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private AdditionalCanvasShaderChannels m_AdditionalShaderChannels;

        public RenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; } }
        public bool overrideSorting { get { return m_OverrideSorting; } set { m_OverrideSorting = value; } }
        public int sortingOrder { get { return m_SortingOrder; } set { m_SortingOrder = value; } }

        public AdditionalCanvasShaderChannels additionalShaderChannels
        {
            get { return m_AdditionalShaderChannels; }
            set { m_AdditionalShaderChannels = value; }
        }

        // No layout is computed here, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasRenderer : Component
    {
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Only keeps its settings: no scale factor is computed or applied, unlike Unity, which
    /// rescales the canvas.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        [SerializeField] private ScaleMode m_UiScaleMode;
        [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] private float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get { return m_UiScaleMode; } set { m_UiScaleMode = value; } }
        public Vector2 referenceResolution { get { return m_ReferenceResolution; } set { m_ReferenceResolution = value; } }
        public float matchWidthOrHeight { get { return m_MatchWidthOrHeight; } set { m_MatchWidthOrHeight = value; } }
    }

    /// <summary>
    /// Empty here: it casts no rays, unlike Unity's, which finds the graphics under a pointer.
    /// </summary>
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
