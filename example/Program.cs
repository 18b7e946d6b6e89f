// The host's part: the stand-in loader starts the API and the example mod, then the stand-in game
// runs one frame per line of standard input and prints what its Settings window shows. A line
// names the keys, mouse buttons and gamepad buttons pressed in that frame; "settings" opens the
// Settings window, "settings without-tabs" one without a tab bar, and "quit" ends.
using MioGame;
using MioModLoader;

List<string> log = [];
// Print writes whatever lands in this list after the frame's state and then clears it, so each
// entry appears once, under its own frame.
ModLoader.logOverride = log.Add;
ModLoader.Load(new MioModdingApi.MioModdingApi(), "MioModdingApi", "Modding API");
ModLoader.Load(new ExampleMod(), "example", "Example mod");
unsafe
{
    // The game starts only after both loads, so any hooks the mods set on main are in place; argc
    // 0 and null arrays pass no arguments.
    GlobalFunctions.platform.win32.entrypoint.main(0, null, null);
}
int frame = 0;
Print();

// Input stops at end of stream, when ReadLine gives null, or at a line reading quit, with
// surrounding spaces allowed; an empty line runs one frame with no input.
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    List<Enum> inputs = [];
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // A settings line passes no inputs, yet Frame still runs with an empty set; settings
    // without-tabs passes false and so opens the window with no tab bar.
    if (words.FirstOrDefault() == "settings")
        Game_loop.OpenSettings(!words.Contains("without-tabs"));
    else
        foreach (string word in words)
        {
            // Each word is tried as a Key, then a Mouse_button, then a Gamepad_button,
            // case-sensitively, so J becomes Key.J and Btn_x a gamepad button, while a plain
            // number such as 1 always parses as a Key.
            if (Enum.TryParse(word, out Key key))
                inputs.Add(key);
            else if (Enum.TryParse(word, out Mouse_button mouse))
                inputs.Add(mouse);
            else if (Enum.TryParse(word, out Gamepad_button button))
                inputs.Add(button);
            else
                Console.WriteLine($"unknown input: {word}");
        }
    Game_loop.Frame([.. inputs]);
    frame++;
    Print();
}

unsafe void Print()
{
    Console.WriteLine($"== frame {frame} ==");
    Ui_settings* settings = Game_loop.Settings;
    if (settings != null)
    {
        Ui_settings.Page* pages = (Ui_settings.Page*)&settings->pages;
        // A negative page_opened means the cursor is on the tab bar, and then the hovered tab
        // chooses the page to print.
        int shown = settings->page_opened;
        if (settings->tab_bar != null)
        {
            List<string> tabs = [];
            for (Node2* tab = settings->tab_bar->first_child; tab != null; tab = tab->next_sibling)
            {
                bool hovered = Hovered(tab->interactive);
                tabs.Add(hovered ? $"[{Text(tab->first_child->text)}]" : Text(tab->first_child->text));
                // This runs only while no page is chosen: the hovered tab is matched to the page
                // whose cat_choice node it is, so hovering the third tab gives page 2.
                for (int c = 0; hovered && shown < 0 && c < 7; c++)
                    if (pages[c].cat_choice.n == tab)
                        shown = c;
            }
            Console.WriteLine("tabs: " + string.Join(" | ", tabs));
        }
        // A tab the game does not know shows the page whose contents are showing.
        for (int c = 0; shown < 0 && c < 7; c++)
            if (pages[c].contents.d->element.status != Ui_element.Status.Hidden)
                shown = c;
        if (shown >= 0)
            PrintPage(settings, shown, &pages[shown]);
        if (settings->confirm_window.window_open)
            Console.WriteLine("confirm window: reset this page to its defaults? (Enter: yes, Escape: no)");
    }
    Console.WriteLine($"debug mode: {(Globals.metagame.debug_enabled ? "on" : "off")}");
    foreach (string entry in log)
        Console.WriteLine("log: " + entry);
    log.Clear();
}

unsafe void PrintPage(Ui_settings* settings, int index, Ui_settings.Page* page)
{
    Console.WriteLine($"page {index} ({(Ui_settings.Cat)index}):");
    Ui_settings.Widget* rows = (Ui_settings.Widget*)page->widget_list.data.data;
    for (int i = 0; i < page->widget_list.count; i++)
    {
        Ui_settings.Widget* row = &rows[i];
        if ((row->node.n->flags & Node2.Flags.Hidden_bit) != 0)
            continue;
        Input_state.Binding* binding = row->p_key_binding;
        // A key row shows its primary key if set, else its mouse button, and - when neither is
        // bound, while a choice row shows the translated text of its current choice.
        string value = row->kind switch
        {
            Ui_settings.Widget.Kind.Choice => Text(((MioGame.String*)row->choices.data.data)[row->current_choice]),
            Ui_settings.Widget.Kind.Key_binding when binding->key_primary != Key.Key_dummy => binding->key_primary.ToString(),
            Ui_settings.Widget.Kind.Key_binding when binding->mouse_btn != Mouse_button.Mouse_none => binding->mouse_btn.ToString(),
            Ui_settings.Widget.Kind.Button_binding when binding->gamepad_button != Gamepad_button.Btn_none => binding->gamepad_button.ToString(),
            Ui_settings.Widget.Kind.Goto => ">",
            _ => "-",
        };
        // Only the row being rebound is marked: its page must be the open one, and its index must
        // equal widget_opened.
        bool listening = settings->listening_input && settings->page_opened == index && settings->widget_opened == i;
        Console.WriteLine($"{(Hovered(row->node.d) ? "> " : "  ")}{Text(row->name)}: {value}{(listening ? "  (listening)" : "")}");
    }
    Console.WriteLine("description: " + Text(page->description_node.n->text));
}

// Here, hovered means Is_interactive is set, which is the flag the window moves with its cursor;
// Is_hovered is not read.
static unsafe bool Hovered(Ui_interactive_node* node) =>
    (node->rt_flags & Ui_interactive_node.Rt_flags.Is_interactive) != 0;

// A text that is a localization key prints its English text, so UI_MENU_SETTINGS_BOOL_YES prints
// Yes; any other text prints unchanged.
static string Text(MioGame.String text) => Localization.Translate(Util.MioStringToString(text));
