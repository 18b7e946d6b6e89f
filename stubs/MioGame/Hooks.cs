// Stand-in for the loader's generated hook events (namespace On.MioGame): a call of a hooked game
// function runs its Prefix handlers, then its body through the Hook handlers, then its Suffix
// handlers.
using MioGame;
using String = MioGame.String;

namespace On.MioGame
{
    public sealed class Hook_point<THandler, THook, TOrig>
        where THandler : Delegate where THook : Delegate where TOrig : Delegate
    {
        public THandler? Prefix;
        public THook? Hook;
        public THandler? Suffix;

        // Each Hook handler gets the next one as orig, and the last one gets the body.
        internal TOrig Chain(TOrig body, Func<THook, TOrig, TOrig> bind)
        {
            Delegate[] hooks = Hook?.GetInvocationList() ?? [];
            for (int i = hooks.Length - 1; i >= 0; i--)
                body = bind((THook)hooks[i], body);
            return body;
        }
    }

    public static unsafe class On_Metagame
    {
        public delegate void orig_update(Metagame* self);
        public delegate void hook_update(orig_update orig, Metagame* self);
        public static readonly Hook_point<orig_update, hook_update, orig_update> update = new();
    }

    public static unsafe class On_World
    {
        public delegate Node2* orig_instantiate_tree(World* self, Prefab_ref* path, Node2* parent, Zone* zone);
        public delegate Node2* hook_instantiate_tree(orig_instantiate_tree orig, World* self, Prefab_ref* path, Node2* parent, Zone* zone);
        public delegate void handler_instantiate_tree(World* self, Prefab_ref* path, Node2* parent, Zone* zone);
        public static readonly Hook_point<handler_instantiate_tree, hook_instantiate_tree, orig_instantiate_tree> instantiate_tree = new();
    }

    public static unsafe class On_Ui_settings
    {
        public delegate void orig_init_page(Ui_settings* self, Ui_settings.Page* page, Ui_settings.Cat c);
        public delegate void hook_init_page(orig_init_page orig, Ui_settings* self, Ui_settings.Page* page, Ui_settings.Cat c);
        public static readonly Hook_point<orig_init_page, hook_init_page, orig_init_page> init_page = new();

        public delegate void orig_pre_sim_update(Ui_settings* self, Node2* n, float dt);
        public delegate void hook_pre_sim_update(orig_pre_sim_update orig, Ui_settings* self, Node2* n, float dt);
        public static readonly Hook_point<orig_pre_sim_update, hook_pre_sim_update, orig_pre_sim_update> pre_sim_update = new();

        public delegate void orig_open_confirm_window(Ui_settings* self);
        public delegate void hook_open_confirm_window(orig_open_confirm_window orig, Ui_settings* self);
        public static readonly Hook_point<orig_open_confirm_window, hook_open_confirm_window, orig_open_confirm_window> open_confirm_window = new();

        public delegate void orig_apply_new_keyboard_mouse_binding(Ui_settings* self, Ui_settings.Widget* widget, Input_state.Binding binding);
        public delegate void hook_apply_new_keyboard_mouse_binding(orig_apply_new_keyboard_mouse_binding orig, Ui_settings* self, Ui_settings.Widget* widget, Input_state.Binding binding);
        public static readonly Hook_point<orig_apply_new_keyboard_mouse_binding, hook_apply_new_keyboard_mouse_binding, orig_apply_new_keyboard_mouse_binding> apply_new_keyboard_mouse_binding = new();

        public delegate void orig_apply_new_button_binding(Ui_settings* self, Ui_settings.Widget* widget, Input_state.Binding binding);
        public delegate void hook_apply_new_button_binding(orig_apply_new_button_binding orig, Ui_settings* self, Ui_settings.Widget* widget, Input_state.Binding binding);
        public static readonly Hook_point<orig_apply_new_button_binding, hook_apply_new_button_binding, orig_apply_new_button_binding> apply_new_button_binding = new();
    }

    public static unsafe class On_Ui_settings__init_page___lambda_5
    {
        public delegate Ui_settings.Widget* orig_OperatorInvoke(Ui_settings__init_page___lambda_5* self, String* name, Array_String* values, String* description);
        public delegate Ui_settings.Widget* hook_OperatorInvoke(orig_OperatorInvoke orig, Ui_settings__init_page___lambda_5* self, String* name, Array_String* values, String* description);
        public delegate void handler_OperatorInvoke(Ui_settings__init_page___lambda_5* self, String* name, Array_String* values, String* description);
        public static readonly Hook_point<handler_OperatorInvoke, hook_OperatorInvoke, orig_OperatorInvoke> OperatorInvoke = new();
    }
}

namespace On.MioGame.GlobalFunctions.game
{
    public static unsafe class On_ui
    {
        public delegate void orig_set_text_1(Node2* node, String text);
        public delegate void hook_set_text_1(orig_set_text_1 orig, Node2* node, String text);
        public static readonly Hook_point<orig_set_text_1, hook_set_text_1, orig_set_text_1> set_text_1 = new();
    }
}

namespace On.MioGame.GlobalFunctions.platform.win32
{
    public static unsafe class On_entrypoint
    {
        public delegate int orig_main(int argc, sbyte** argv, sbyte** envp);
        public delegate int hook_main(orig_main orig, int argc, sbyte** argv, sbyte** envp);
        public delegate void handler_main(int argc, sbyte** argv, sbyte** envp);
        public static readonly Hook_point<handler_main, hook_main, orig_main> main = new();
    }
}
