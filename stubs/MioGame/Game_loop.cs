// Stand-in for the game's main loop: the frames that the host program runs, the Settings window
// that it opens, and the game's log file.
using Microsoft.Win32.SafeHandles;

namespace MioGame;

public static unsafe class Game_loop
{
    private const int LogOpenFrame = 3;

    // The default key and gamepad button of each action, in the order of Action.
    private static readonly (Key, Gamepad_button)[] DefaultBindings =
    [
        (Key.Up, Gamepad_button.Btn_up), (Key.Down, Gamepad_button.Btn_down), (Key.Left, Gamepad_button.Btn_left),
        (Key.Right, Gamepad_button.Btn_right), (Key.Escape, Gamepad_button.Btn_b), (Key.Backspace, Gamepad_button.Btn_y),
        (Key.Enter, Gamepad_button.Btn_a),
    ];

    internal static readonly World* World = Native.Alloc<World>();
    private static int frame;
    private static SafeFileHandle? logFile;

    /// <summary>The open Settings window, or null.</summary>
    public static Ui_settings* Settings { get; private set; }

    /// <summary>The game's log file, in the game folder; opened a few frames after the start.</summary>
    public static string LogPath => Path.Combine(AppContext.BaseDirectory, "log.txt");

    internal static int Start()
    {
        frame = 0;
        for (int i = 0; i < DefaultBindings.Length; i++)
        {
            ref Input_state.Binding binding = ref Globals.input.game.bindings.data[i];
            (binding.key_primary, binding.gamepad_button) = DefaultBindings[i];
        }
        return 0;
    }

    public static void OpenSettings(bool tabBar)
    {
        Ui_settings* settings = Native.Alloc<Ui_settings>();
        settings->widget_opened = -1;
        settings->page_opened = tabBar ? -1 : 0;
        if (tabBar)
            settings->tab_bar = Native.AddNode(null, 0);
        Settings = settings;
    }

    /// <summary>Runs one frame in which the given keys, mouse buttons and gamepad buttons are pressed.</summary>
    public static void Frame(params Enum[] inputs)
    {
        if (++frame == LogOpenFrame)
        {
            logFile = File.OpenHandle(LogPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            Globals.log_output_file.fd = (void*)logFile.DangerousGetHandle();
        }
        ref Input_state.Game input = ref Globals.input.game;
        Fill(ref input.kb.keys.keys, inputs.OfType<Key>().Select(k => (int)k));
        Fill(ref input.mouse.buttons, inputs.OfType<Mouse_button>().Select(m => (int)m));
        Fill(ref input.pad.buttons, inputs.OfType<Gamepad_button>().Select(b => (int)b));

        Globals.metagame.update();
        if (Settings == null)
            return;
        Settings->pre_sim_update(null, 0.1f);
        if (Settings->exit)
            Settings = null;
        else
            ShowPages(Settings);
    }

    private static void Fill(ref Fixed_array<Input_btn> buttons, IEnumerable<int> pressed)
    {
        HashSet<int> now = pressed.ToHashSet();
        for (int i = 0; i < 512; i++)
        {
            ref Input_btn button = ref buttons.data[i];
            bool down = now.Contains(i);
            button.released = button.down && !down;
            button.pressed = down;
            button.down = down;
        }
    }

    // Shows the open page's contents, or at the tab level those of the hovered tab's page.
    private static void ShowPages(Ui_settings* settings)
    {
        for (int c = 0; c < Ui_settings.PageCount; c++)
        {
            Ui_settings.Page* page = &Ui_settings.Pages(settings)[c];
            if (settings->page_opened < 0 && page->cat_choice.d == null)
                continue;
            bool shown = settings->page_opened < 0 ? Ui_settings.Hovered(page->cat_choice.d) : c == settings->page_opened;
            page->contents.d->element.status = shown ? Ui_element.Status.Staying : Ui_element.Status.Hidden;
        }
    }
}
