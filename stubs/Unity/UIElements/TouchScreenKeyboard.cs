// Stand-in for the Unity engine: TouchScreenKeyboard: there is no on-screen keyboard here (a text field has none open).
namespace UnityEngine
{
    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress, Social, Search }

    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public Status status { get; set; } = Status.Done;
        public static bool isSupported => false;
    }
}
