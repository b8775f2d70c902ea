// Stand-in for Unity's UnityEngine.TouchScreenKeyboard and RangeInt (UnityEngine.CoreModule): there is no on-screen keyboard, so none is ever open.
namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        public enum Status { Visible = 0, Done = 1, Canceled = 2, LostFocus = 3 }
        public static bool isSupported => false;
        public static bool visible => false;
        public static Rect area => new Rect(0f, 0f, 0f, 0f);
        public string text { get; set; } = "";
        public Status status => Status.Done;
        public RangeInt selection { get; set; }
    }

    public struct RangeInt
    {
        public int start, length;
        public RangeInt(int start, int length) { this.start = start; this.length = length; }
        public int end => start + length;
    }
}
