// Stand-in for URP's UnityEngine.Rendering.Universal.Light2D (com.unity.render-pipelines.universal): keeps its settings, lights nothing.
namespace UnityEngine.Rendering.Universal
{
    public sealed class Light2D : UnityEngine.Behaviour
    {
        public enum LightType { Parametric = 0, Freeform = 1, Sprite = 2, Point = 3, Global = 4 }
        public LightType lightType { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float falloffIntensity { get; set; } = 0.5f;
        public float pointLightInnerRadius { get; set; }
        public float pointLightOuterRadius { get; set; } = 1f;
        public float pointLightInnerAngle { get; set; } = 360f;
        public float pointLightOuterAngle { get; set; } = 360f;
    }
}
