// Stand-in for Unity's device input: Input (touches, location), LocationService, TouchScreenKeyboard, Screen.
// The host or a test feeds them through the stand-in-only SetTouches, SetPosition and the keyboard's setters.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum LocationServiceStatus
    {
        Stopped,
        Initializing,
        Running,
        Failed
    }

    public enum TouchScreenKeyboardType
    {
        Default,
        ASCIICapable,
        NumbersAndPunctuation,
        URL,
        NumberPad,
        PhonePad,
        NamePhonePad,
        EmailAddress
    }

    public struct LocationInfo
    {
        public float latitude { get; internal set; }

        public float longitude { get; internal set; }

        public double timestamp { get; internal set; }
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
    }

    public class LocationService
    {
        private bool m_started;
        private int m_startFrame;
        private LocationInfo m_position;

        public bool isEnabledByUser { get; private set; }

        // As on a phone: no position until the service runs
        public LocationInfo lastData
        {
            get { return status == LocationServiceStatus.Running ? m_position : new LocationInfo(); }
        }

        // Initializing in the frame Start is called, running from the next
        public LocationServiceStatus status
        {
            get
            {
                return !m_started ? LocationServiceStatus.Stopped : !isEnabledByUser ? LocationServiceStatus.Failed
                    : Time.frameCount <= m_startFrame ? LocationServiceStatus.Initializing : LocationServiceStatus.Running;
            }
        }

        public void Start(float desiredAccuracyInMeters = 10f, float updateDistanceInMeters = 10f)
        {
            if (!m_started)
            {
                m_started = true;
                m_startFrame = Time.frameCount;
            }
        }

        public void Stop()
        {
            m_started = false;
        }

        public void SetPosition(float latitude, float longitude)
        {
            // In this stub, the location service counts as enabled only once SetPosition is
            // called; in Unity, the device's setting decides.
            isEnabledByUser = true;
            m_position = new LocationInfo { latitude = latitude, longitude = longitude, timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 };
        }
    }

    public static class Input
    {
        private static Touch[] s_touches = new Touch[0];

        public static LocationService location { get; private set; } = new LocationService();

        public static bool simulateMouseWithTouches { get; set; } = true;

        public static bool multiTouchEnabled { get; set; } = true;

        public static int touchCount
        {
            get { return s_touches.Length; }
        }

        public static Touch GetTouch(int index)
        {
            return s_touches[index];
        }

        public static void SetTouches(params Vector2[] positions)
        {
            s_touches = positions.Select(p => new Touch { position = p }).ToArray();
        }

        internal static void Reset()
        {
            s_touches = new Touch[0];
            location = new LocationService();
            simulateMouseWithTouches = multiTouchEnabled = true;
        }
    }

    public class TouchScreenKeyboard
    {
        private bool m_active = true, m_done, m_wasCanceled;

        public static bool hideInput { get; set; }

        public static Rect area { get; set; }

        public static TouchScreenKeyboard Last { get; private set; }

        public string text { get; set; }

        public bool active
        {
            get { return m_active; }
            set
            {
                m_active = value;
                // In Unity, the area is read-only and reports the real keyboard's area; this stub
                // sets it to the full screen width and 40% of the screen height while the keyboard
                // is active.
                area = value ? new Rect(0, 0, Screen.width, Screen.height * 0.4f) : new Rect();
            }
        }

        public bool done
        {
            get { return m_done; }
            set
            {
                m_done = value;
                if (value)
                {
                    active = false;
                }
            }
        }

        public bool wasCanceled
        {
            get { return m_wasCanceled; }
            set
            {
                m_wasCanceled = value;
                if (value)
                {
                    active = false;
                }
            }
        }

        /// <summary>
        /// Only the text is used; the type, autocorrection, multiline, secure, alert and
        /// placeholder arguments are ignored, unlike in Unity.
        /// </summary>
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default, bool autocorrection = true,
            bool multiline = false, bool secure = false, bool alert = false, string textPlaceholder = "")
        {
            Last = new TouchScreenKeyboard { text = text, active = true };
            return Last;
        }

        internal static void Reset()
        {
            hideInput = false;
            area = new Rect();
            Last = null;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// In this stub, width and height are settable and default to 1080 by 1920; in Unity, they
        /// are read-only and report the real screen.
        /// </summary>
        public static int width { get; set; } = 1080;

        public static int height { get; set; } = 1920;
    }
}
