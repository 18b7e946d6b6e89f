// Stand-in for the loader's binding of the game's input, globals and functions, and for the
// metagame's part of the game: no renderer and no audio, only state that the mod reads back.
using System.Runtime.CompilerServices;
using On.MioGame;

namespace MioGame;

public enum Key
{
    Key_dummy = 0,
    Space = 32,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Escape = 256,
    Enter,
    Tab,
    Backspace,
    Right = 262,
    Left,
    Down,
    Up,
    Delete = 339,
}

public enum Mouse_button
{
    Mouse_none,
    Mouse_left,
    Mouse_right,
    Mouse_middle,
}

public enum Gamepad_button
{
    Btn_none,
    Btn_a,
    Btn_b,
    Btn_x,
    Btn_y,
    Btn_up,
    Btn_down,
    Btn_left,
    Btn_right,
    Btn_start,
}

/// <summary>The game's actions; g is confirm.</summary>
public enum Action
{
    up,
    down,
    left,
    right,
    back,
    reset,
    g,
}

public enum Sfx_ui
{
    d,
    e,
}

public struct Input_btn
{
    public bool down, pressed, released;
}

public struct Input_state
{
    public Game game;

    public struct Game
    {
        public Keyboard kb;
        public Buttons mouse;
        public Buttons pad;
        public Fixed_array<Binding> bindings;

        /// <summary>Drops this frame's press of the action's inputs, and with `down` their hold too.</summary>
        public void reset(Action action, bool down)
        {
            Binding binding = bindings.data[(int)action];
            Reset(ref kb.keys.keys.data[(int)binding.key_primary], down);
            Reset(ref kb.keys.keys.data[(int)binding.key_secondary], down);
            Reset(ref mouse.buttons.data[(int)binding.mouse_btn], down);
            Reset(ref pad.buttons.data[(int)binding.gamepad_button], down);
        }

        private static void Reset(ref Input_btn button, bool down)
        {
            button.pressed = false;
            button.down &= !down;
        }

        internal readonly bool pressed(Action action)
        {
            Binding binding = bindings.data[(int)action];
            return binding.key_primary != Key.Key_dummy && kb.keys.keys.data[(int)binding.key_primary].pressed
                || binding.mouse_btn != Mouse_button.Mouse_none && mouse.buttons.data[(int)binding.mouse_btn].pressed
                || binding.gamepad_button != Gamepad_button.Btn_none && pad.buttons.data[(int)binding.gamepad_button].pressed;
        }
    }

    public struct Keyboard
    {
        public Key_set keys;
    }

    public struct Key_set
    {
        public Fixed_array<Input_btn> keys;
    }

    public struct Buttons
    {
        public Fixed_array<Input_btn> buttons;
    }

    public struct Binding
    {
        public Key key_primary;
        public Key key_secondary;
        public Mouse_button mouse_btn;
        public Gamepad_button gamepad_button;
    }
}

public enum Metagame_state
{
    starting,
    loading,
    ready,
}

public unsafe struct Metagame
{
    public Metagame_state state;
    public bool debug_allowed;
    public bool debug_enabled;

    /// <summary>Runs every frame; the metagame gets one step closer to ready.</summary>
    public void update()
    {
        Metagame* self = (Metagame*)Unsafe.AsPointer(ref this);
        var point = On_Metagame.update;
        point.Prefix?.Invoke(self);
        point.Chain(m => m->state = (Metagame_state)Math.Min((int)m->state + 1, (int)Metagame_state.ready),
                    (hook, orig) => m => hook(orig, m))(self);
        point.Suffix?.Invoke(self);
    }
}

public unsafe struct Log_file
{
    public void* fd;
}

public struct Audio
{
    public Audio_game game;
}

public struct Audio_game
{
    public void play_sfx_ui(Sfx_ui sound)
    {
    }
}

public static unsafe class Globals
{
    internal static readonly Input_state* Input = Native.Alloc<Input_state>();
    private static readonly Metagame* MetagameState = Native.Alloc<Metagame>();

    public static Log_file log_output_file;
    public static Audio audio;

    public static ref Input_state input => ref *Input;
    public static ref Metagame metagame => ref *MetagameState;
}

public static unsafe class GlobalFunctions
{
    public static class game
    {
        public static class metagame
        {
            public static void enable_debug()
            {
                if (Globals.metagame.debug_allowed)
                    Globals.metagame.debug_enabled = true;
            }
        }

        public static class common
        {
            public static void toggle_node(Node2* node, bool visible)
            {
                if (visible)
                    node->flags &= ~Node2.Flags.Hidden_bit;
                else
                    node->flags |= Node2.Flags.Hidden_bit;
            }
        }

        public static class ui
        {
            public static void set_text(Node2* node, String text)
            {
                var point = On.MioGame.GlobalFunctions.game.On_ui.set_text_1;
                point.Prefix?.Invoke(node, text);
                point.Chain((n, t) => n->text = t, (hook, orig) => (n, t) => hook(orig, n, t))(node, text);
                point.Suffix?.Invoke(node, text);
            }
        }
    }

    public static class core
    {
        public static class win32_io
        {
            public static void write_console(String text, bool log_file, bool log_direct) =>
                Console.Write(Util.MioStringToString(text));
        }
    }

    public static class platform
    {
        public static class win32
        {
            public static class entrypoint
            {
                /// <summary>The game's start, after the loader has loaded the mods.</summary>
                public static int main(int argc, sbyte** argv, sbyte** envp)
                {
                    var point = On.MioGame.GlobalFunctions.platform.win32.On_entrypoint.main;
                    point.Prefix?.Invoke(argc, argv, envp);
                    int result = point.Chain((_, _, _) => Game_loop.Start(),
                                             (hook, orig) => (c, v, e) => hook(orig, c, v, e))(argc, argv, envp);
                    point.Suffix?.Invoke(argc, argv, envp);
                    return result;
                }
            }
        }
    }
}
