// A stand-in for Unity's UnityEngine.UI, not the engine itself: the HUD's Text, Button and Slider,
// each a component on its own GameObject.
namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
    }

    public class Button : Component
    {
    }

    public class Slider : Component
    {
        public float maxValue = 1, value;
    }
}
