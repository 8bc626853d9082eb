// Stand-in for the engine's UI module (UnityEngine.UI): the widgets' state only, nothing drawn.
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = new Color(1, 1, 1, 1);

        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Text : Graphic
    {
        public string text = string.Empty;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public float fillAmount = 1;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
    }

    public class Selectable : Behaviour
    {
        public ColorBlock colors;
    }

    public class Button : Selectable { }

    public class Slider : Selectable
    {
        public float value;
    }

    public class InputField : Selectable
    {
        public string text = string.Empty;
    }

    public class ScrollRect : Behaviour
    {
        public RectTransform content;
    }
}

namespace UnityEngine.Events
{
    // Named in a using directive only.
    internal static class Placeholder { }
}

namespace UnityEngine.Assertions
{
    // Named in a using directive only.
    internal static class Placeholder { }
}

namespace UnityEngine.SceneManagement
{
    // Named in a using directive only.
    internal static class Placeholder { }
}
