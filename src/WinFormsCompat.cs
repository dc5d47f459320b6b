// What the .NET Windows Forms project generates or adds, for the net48 build: the start-up
// configuration and the members the window code uses.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CylaVel;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class WinFormsExtensions
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    /// <summary>
    /// The grey hint of an empty text box (EM_SETCUEBANNER on Windows).
    /// </summary>
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value);
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                void Apply() => SendMessage(box.Handle, 0x1501, (IntPtr)1, value);
                if (box.IsHandleCreated) Apply(); else box.HandleCreated += (_, _) => Apply();
            }
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
}
