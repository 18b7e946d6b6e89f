/*
 * Extends the game's settings window with a Mods menu built from the visible mod pages. When the
 * settings pages are initialised, a Mods row is added to the Game page, and the host page gets one
 * mod-list row per page plus one screen of rows per page. Those rows are stored past the host
 * list's count and are shown by pointing the list at one slice of that storage. Each update, the
 * prefix records the hovered row and may start capturing prefabs. The suffix ends the capture,
 * finishes any pending reset, reacts to page changes and copies changed option values into rows.
 */
using System.Diagnostics.CodeAnalysis;
using MioGame;
using On.MioGame;

namespace MioModdingApi;

// Adds a "Mods" row to the Game settings page. The Mods screens (the list of mod
// pages and one screen per page) are built once as extra rows on the host settings
// page; showing a screen points the host page's widget list at that screen's rows,
// and closing puts the vanilla list back.
//
// While the settings window loads, the prefabs it instantiates are recorded so a
// "Mods" tab can be built beside the vanilla ones; hovering that tab previews the
// mod list and confirming opens it.
internal static partial class ModMenuUi
{
    /// <summary>
    /// Localization key whose English string "Mods" labels the tab.
    /// </summary>
    private const string ModsTabKey = "MIO_MODDING_API.MOD_MENU.MODS_TAB";
    /// <summary>
    /// Text id that Set_text_Prefix compares against to find the Game tab's label node.
    /// </summary>
    private const string GameTabTitleId = "UI_MENU_SETTINGS_GAME_TITLE";
    /// <summary>
    /// Seconds the preview takes to fade from 0 to 1, since DrivePreviewFade adds dt / ContentsFade
    /// each frame.
    /// </summary>
    private const float ContentsFade = 0.3f;

    /// <summary>
    /// True only between BeginTabCapture in the update prefix and EndTabCapture in the suffix, so
    /// one capture spans at most one game update.
    /// </summary>
    private static bool capturing;
    /// <summary>
    /// Address of the Game tab label node found during capture, or 0 when none has been seen; only
    /// the first match is kept.
    /// </summary>
    private static nint gameTabLabel;
    /// <summary>
    /// Prefabs instantiated during capture, with the world and produced node stored as raw
    /// addresses; the list is emptied when a capture begins and when it ends.
    /// </summary>
    private static readonly List<(Prefab_ref Prefab, nint World, nint Out)> instantiated = new();

    private static unsafe void ApplyTabHooks()
    {
        Localization.AddString(ModsTabKey, "Mods", Language.english);

        // Both hooks pass straight through unless capturing is set.
        On_World.instantiate_tree.Hook += Instantiate_tree_Hook;
        On.MioGame.GlobalFunctions.game.On_ui.set_text_1.Prefix += Set_text_Prefix;
    }

    private static void BeginTabCapture()
    {
        capturing = true;
        // Drops the previous capture so the tab is built only from what the current update
        // instantiates.
        instantiated.Clear();
        gameTabLabel = 0;
    }

    // Records each prefab instantiated while capturing, with the world and the node
    // it produced.
    private static unsafe Node2* Instantiate_tree_Hook(
        On_World.orig_instantiate_tree orig, World* self, Prefab_ref* path, Node2* parent, Zone* zone)
    {
        // The original runs first so the produced node can be recorded; a null path is passed
        // through without being recorded.
        Node2* result = orig(self, path, parent, zone);
        if (capturing && path is not null)
            instantiated.Add((*path, (nint)self, (nint)result));
        return result;
    }

    private static unsafe void Set_text_Prefix(Node2* node, MioGame.String text)
    {
        // The label is found only if the game sets exactly GameTabTitleId as its text.
        if (capturing && gameTabLabel == 0 && StringAllocator.FromMioString(text) == GameTabTitleId)
            gameTabLabel = (nint)node;
    }

    // Ends the capture started before the settings page's first update and builds the
    // Mods tab from it once the Mods rows exist.
    private static unsafe void EndTabCapture(Ui_settings* self)
    {
        // Called from every update suffix, so without an active capture there is nothing to end.
        if (!capturing)
            return;
        capturing = false;
        try
        {
            // The tab needs the finished Mods rows, so no tab is made when BuildScreens did not
            // complete for this window, for example when there are no visible pages or no Yes/No
            // row to copy.
            if (menus.TryGetValue((nint)self, out Menu? menu) && menu.Built)
                BuildTab(self, menu);
        }
        catch (Exception e)
        {
            // On failure the Mods row on the Game page remains the way into the menu.
            ModMenu.Log($"creating the Mods tab failed, keeping the Game page row: {e}");
        }
        finally
        {
            // Cleared on every path so stale node addresses never carry into a later capture.
            instantiated.Clear();
            gameTabLabel = 0;
        }
    }

    /// <summary>
    /// Moves a node and queues it for the world. The attribute-dirty bit is set every time, but the
    /// node is pushed onto dirty_nodes only while Unk_bit_2 is clear. That bit is then set, so
    /// repeated calls queue the node once.
    /// </summary>
    private static unsafe void SetTranslation(World* world, Node2* node, Vec_float_3 translation)
    {
        node->_transform.translation = translation;
        node->flags |= Node2.Flags.Attribute_dirty_bit;
        if ((node->flags & Node2.Flags.Unk_bit_2) == 0)
        {
            world->dirty_nodes.push(node);
            node->flags |= Node2.Flags.Unk_bit_2;
        }
    }

    // Runs while the Mods tab owns the cursor: hovering it previews the mod list,
    // leaving it closes the preview, and confirming opens the list on the host page.
    private static unsafe void UpdateTabLevel(Ui_settings* self, Menu menu, float dt)
    {
        // Tab.d can be null, so it is re-read every frame; nothing happens while the confirm
        // window is open.
        Ui_interactive_node* root = menu.Tab.d;
        if (root is null || self->confirm_window.window_open)
            return;
        // Plays Sfx_ui.d on each call while the tab carries the disabled flag.
        if ((root->rt_flags & Ui_interactive_node.Rt_flags.Is_disabled) != 0)
            Globals.audio.game.play_sfx_ui(Sfx_ui.d);
        // Is_interactive serves as the hover flag here, as in SetHover; losing it ends a running
        // preview by closing the Mods screen.
        if ((root->rt_flags & Ui_interactive_node.Rt_flags.Is_interactive) == 0)
        {
            if (menu.Previewing)
            {
                menu.Previewing = false;
                Close(self, menu);
            }
            return;
        }
        // Hovering the tab opens the mod list on the host page so it can be previewed.
        if (menu.Screen == Screen.Closed)
            Show(self, menu, Screen.ModList, -1, 0);
        Ui_group_node* host = Host(self)->contents.d;
        if (host is not null)
        {
            Ui_element* element = host->as_ui_element();
            // On the first previewing frame the fade starts at 0 if the host contents were
            // Staying, otherwise at their current fade, so a fade already in progress is
            // continued.
            if (!menu.Previewing)
                menu.PreviewFade = element->status == Ui_element.Status.Staying ? 0 : element->fade;
            DrivePreviewFade(element, menu, dt);
        }
        menu.Previewing = true;
        // Confirming consumes the Action.g input, switches to the host page and clears
        // page_choice_first_sfx_passed. It then hovers the first mod-list row and shows the first
        // page's description.
        if (ConfirmPressed())
        {
            Globals.input.game.reset(MioGame.Action.g, false);
            Globals.audio.game.play_sfx_ui(Sfx_ui.e);
            menu.Previewing = false;
            GoTo(self, menu, HostPage);
            self->page_choice_first_sfx_passed = false;
            Ui_settings.Widget* rows = Rows(Host(self)->widget_list);
            if (Host(self)->widget_list.count > 0)
            {
                SetHover(rows->node);
                SetDescription(Host(self), menu.Pages[0].Description);
            }
        }
    }

    // Fades the previewed list in over ContentsFade seconds.
    private static unsafe void DrivePreviewFade(Ui_element* element, Menu menu, float dt)
    {
        // Example: with dt = 0.1 each frame adds 0.1 / 0.3 ≈ 0.33, so from 0 the fade reaches the
        // clamp of 1 after about three frames; status stays Appearing until then.
        menu.PreviewFade = Math.Min(1, menu.PreviewFade + dt / ContentsFade);
        element->fade = menu.PreviewFade;
        element->fade_per_sec = 0;
        element->status = menu.PreviewFade < 1
            ? Ui_element.Status.Appearing
            : Ui_element.Status.Staying_unchanged;
    }

    // Clears the hover of every settings row so only the Mods tab stays highlighted.
    private static unsafe void ReturnToTab(Ui_settings* self, Menu menu)
    {
        // Covers pages 0 to HostPage - 1 and the host page's current list. Setting Previewing
        // makes the next UpdateTabLevel keep the current fade instead of restarting it.
        Ui_settings.Page* pages = Pages(self);
        for (int i = 0; i < HostPage; i++)
        {
            ClearHover(Rows(pages[i].widget_list), pages[i].widget_list.count);
            if (pages[i].cat_choice.n is not null)
                ClearHover(pages[i].cat_choice);
        }
        ClearHover(Rows(Host(self)->widget_list), Host(self)->widget_list.count);
        SetHover(menu.Tab);
        menu.Previewing = true;
    }

    private static unsafe void ClearHover(TNode_Ui_interactive_node node)
    {
        // Removes all three HoverFlags bits; a null interactive node is left alone.
        Ui_interactive_node* n = node.d;
        if (n is not null)
            n->rt_flags &= ~HoverFlags;
    }

    private static bool ConfirmPressed()
    {
        // Checks each input source bound to Action.g, skipping any source left at its default
        // value. Because && binds tighter than ||, any one pressed bound source returns true.
        ref Input_state.Game game = ref Globals.input.game;
        Input_state.Binding binding = game.bindings.data[(int)MioGame.Action.g];
        if (binding.key_primary != default
                && game.kb.keys.keys.data[(int)binding.key_primary].pressed
         || binding.mouse_btn != default
                && game.mouse.buttons.data[(int)binding.mouse_btn].pressed
         || binding.key_secondary != default
                && game.kb.keys.keys.data[(int)binding.key_secondary].pressed
         || binding.gamepad_button != default
                && game.pad.buttons.data[(int)binding.gamepad_button].pressed)
            return true;
        return false;
    }
}

// Hook registration, building the rows, navigation between the Mods screens,
// row synchronization, keybinds and resetting a page to its defaults.
internal static partial class ModMenuUi
{
    /// <summary>
    /// Page indices as used here: the Mods row sits on the Game page (0), a switch to
    /// ControllerPage (4) is handled as going back, and HostPage (6) holds every Mods row.
    /// </summary>
    private const int GamePage = 0;
    private const int ControllerPage = 4;
    private const int HostPage = 6;
    private const int PageCount = 7;
    /// <summary>
    /// Target of every mod-list and button row. Because it equals GamePage, Navigate detects a
    /// confirm as a move from HostPage to page 0 and then sets the page back to HostPage.
    /// </summary>
    private const int OpenModTarget = 0;
    private const string ModsRowKey = "MIO_MODDING_API.MOD_MENU.MODS";
    private const uint LineNameHash = 3296830565u;
    /// <summary>
    /// Line height as a multiple of font size in FitAboveDescription, so a 30-point line counts as
    /// 42 units.
    /// </summary>
    private const float LineHeightPerFontSize = 1.4f;
    /// <summary>
    /// Space FitAboveDescription adds to the description's top when computing the padding.
    /// </summary>
    private const float DescriptionGap = 30f;
    /// <summary>
    /// Assumed character width as a fraction of font size, so 30-point text in a 900-wide box fits
    /// 60 characters per line.
    /// </summary>
    private const float CharWidthPerFontSize = 0.5f;
    /// <summary>
    /// Bits cleared to unhover a row; SetHover sets back only Is_interactive.
    /// </summary>
    private const Ui_interactive_node.Rt_flags HoverFlags =
        Ui_interactive_node.Rt_flags.Is_interactive
        | Ui_interactive_node.Rt_flags.Is_hovered
        | Ui_interactive_node.Rt_flags.Is_disabled;

    /// <summary>
    /// True while this code adds its own rows, so Add_choice_Prefix does not record their shifted
    /// base positions as the game's grid.
    /// </summary>
    private static bool addingOwnRows;

    internal static unsafe void ApplyHooks()
    {
        Localization.AddString(ModsRowKey, "Mods", Language.english);

        // Init_page_Suffix builds rows after each page's vanilla rows, and the pre_sim_update
        // prefix and suffix wrap every settings update. The confirm-window and binding hooks
        // redirect resetting and rebinding for Mods rows.
        On_Ui_settings.init_page.Suffix += Init_page_Suffix;
        On_Ui_settings__init_page___lambda_5.OperatorInvoke.Prefix += Add_choice_Prefix;
        On_Ui_settings.pre_sim_update.Prefix += Pre_sim_update_Prefix;
        On_Ui_settings.pre_sim_update.Suffix += Pre_sim_update_Suffix;
        On_Ui_settings.open_confirm_window.Hook += Open_confirm_window_Hook;
        ApplyTabHooks();
        On_Ui_settings.apply_new_keyboard_mouse_binding.Hook += Apply_new_keyboard_mouse_binding_Hook;
        On_Ui_settings.apply_new_button_binding.Hook += Apply_new_button_binding_Hook;
    }

    /// <summary>
    /// Fallback grid used until the game adds a choice row; Add_choice_Prefix then replaces both
    /// values with the game's own.
    /// </summary>
    private static Vec_float_3 settingsBasePos = new() { x = 95, y = -36, z = 0 };
    private static Vec_float_3 settingsRowIncrement = new() { x = 0, y = -60, z = 0 };

    // Remembers where the game lays out its choice rows, so ours continue its grid.
    private static unsafe void Add_choice_Prefix(
        Ui_settings__init_page___lambda_5* closure, MioGame.String* name, Array_String* values, MioGame.String* description)
    {
        if (addingOwnRows)
            return;
        // Each pointer is copied only when set, so a missing one keeps the earlier value.
        if (closure->base_pos is not null)
            settingsBasePos = *closure->base_pos;
        if (closure->increment is not null)
            settingsRowIncrement = *closure->increment;
    }

    /// <summary>
    /// Menu state per settings window, keyed by its Ui_settings address; BuildModsRow replaces the
    /// entry each time the Game page is initialised.
    /// </summary>
    private static readonly Dictionary<nint, Menu> menus = new();
    /// <summary>
    /// Keybind options keyed by the address of their Input_state.Binding, which is what a widget's
    /// p_key_binding holds; TryGetKeybind uses this to tell Mods rows from vanilla ones.
    /// </summary>
    private static readonly Dictionary<nint, KeybindOption> keybinds = new();

    private static unsafe void Init_page_Suffix(Ui_settings* self, Ui_settings.Page* page, Ui_settings.Cat c)
    {
        try
        {
            addingOwnRows = true;
            // BuildScreens reads the Menu made by BuildModsRow, so the Game page must be
            // initialised before the host page for the Mods screens to exist.
            if (c == (Ui_settings.Cat)GamePage)
                BuildModsRow(self, page);
            else if (c == (Ui_settings.Cat)HostPage)
                BuildScreens(self, page);
        }
        catch (Exception e)
        {
            // Failures are logged and swallowed so the vanilla page still loads; addingOwnRows is
            // reset in finally either way.
            ModMenu.Log($"building Settings rows failed: {e}");
        }
        finally
        {
            addingOwnRows = false;
        }
    }

    private static unsafe void BuildModsRow(Ui_settings* self, Ui_settings.Page* page)
    {
        // The page list is read once here and stays fixed for this Menu.
        Menu menu = new() { Pages = ModMenu.VisiblePages() };
        menus[(nint)self] = menu;
        // With no visible pages the Menu stays unbuilt: no Mods row is added and BuildScreens
        // returns early.
        if (menu.Pages.Length == 0)
            return;

        // ScreenBase(0) is the plain grid base, so the new row continues the Game page's vanilla
        // rows and opens HostPage.
        Ui_settings.Widget* row = AddGoto(page, ModsRowKey, HostPage, 0);
        menu.ModsRow = row->node;
        LinkRows(Rows(page->widget_list), page->widget_list.count);
        FixDividers(Rows(page->widget_list), page->widget_list.count);
    }

    // Runs after the host page's vanilla rows have been added. Appends the mod list
    // (one row per page) and then one screen of rows per page, each continuing the
    // vanilla row grid, links and hides them, and shrinks the host page's list back
    // to its vanilla rows.
    private static unsafe void BuildScreens(Ui_settings* self, Ui_settings.Page* host)
    {
        if (!menus.TryGetValue((nint)self, out Menu? menu) || menu.Pages.Length == 0)
            return;

        // Every choice row is created from a vanilla Yes/No row's values, and AddChoice then
        // replaces those values.
        Array_String* seed = FindYesNoValues(self);
        if (seed is null)
        {
            ModMenu.Log("no vanilla Yes/No row to build from; Mods menu disabled");
            return;
        }

        // The two counts are equal here: vanillaCount is what the host list is cut back to, and
        // screensStart is where the mod list begins.
        uint vanillaCount = host->widget_list.count;
        uint screensStart = host->widget_list.count;

        foreach (ModMenuPage page in menu.Pages)
        {
            // Every mod-list row shares one view starting at screensStart. For example,
            // ScreenBase(8) with the default grid gives y = -36 + 480 = 444.
            var goTo = AddGoto(host, page.TitleKey, OpenModTarget, screensStart);
            goTo->description = *StringAllocator.GetMioString(page.DescriptionKey);
        }

        // Example: with 8 vanilla rows and 2 pages, the mod list is View(8, 2) and the first
        // page's screen starts at row 10.
        View modList = new(screensStart, host->widget_list.count - screensStart);

        View[] screens = new View[menu.Pages.Length];
        ModMenuOption[][] recordedRows = new ModMenuOption[menu.Pages.Length][];
        string[][] recordedDescriptions = new string[menu.Pages.Length][];
        // Row i of each screen matches entry i of recordedRows and recordedDescriptions. A keybind
        // with both a keyboard and a controller row is recorded twice to keep that alignment.
        for (int c = 0; c < menu.Pages.Length; c++)
        {
            uint screenStart = host->widget_list.count;
            List<ModMenuOption> rowOptions = new();
            List<string> rowDescriptions = new();

            foreach (ModMenuOption option in menu.Pages[c].Options)
                switch (option.RowKind)
                {
                    case ModMenuRowKind.Button:
                    {
                        var row = AddGoto(host, option.TitleKey, OpenModTarget, screenStart);
                        row->description = *StringAllocator.GetMioString(option.DescriptionKey);
                        rowOptions.Add(option);
                        rowDescriptions.Add(option.Description);
                        break;
                    }
                    case ModMenuRowKind.Keybind:
                    {
                        // A keybind adds zero, one or two rows, depending on HasKeyboard and
                        // HasController.
                        KeybindOption keybind = (KeybindOption)option;
                        if (keybind.HasKeyboard)
                        {
                            var row = AddKeyBinding(host, keybind.TitleKey, keybind.Binding, screenStart);
                            row->description = *StringAllocator.GetMioString(keybind.KeyboardDescriptionKey);
                            rowOptions.Add(option);
                            rowDescriptions.Add(keybind.KeyboardDescription);
                        }
                        if (keybind.HasController)
                        {
                            var row = AddButtonBinding(host, keybind.TitleKey, keybind.Binding, screenStart);
                            row->description = *StringAllocator.GetMioString(keybind.ControllerDescriptionKey);
                            rowOptions.Add(option);
                            rowDescriptions.Add(keybind.ControllerDescription);
                        }
                        // Both rows share the binding, which is the lookup key for either.
                        keybinds[(nint)keybind.Binding] = keybind;
                        break;
                    }
                    default:
                    {
                        // A toggle's cell is bound through p_bool and any other choice through
                        // p_choice; current_choice starts at the option's Index.
                        var row = AddChoice(host, seed, option.TitleKey, option.ValueKeys,
                                            option.DescriptionKey, screenStart);
                        if (option.IsToggle)
                            row->p_bool = (bool*)option.Cell;
                        else
                            row->p_choice = option.Cell;
                        row->current_choice = option.Index;
                        rowOptions.Add(option);
                        rowDescriptions.Add(option.Description);
                        break;
                    }
                }

            // A page whose options add no rows gets an empty view.
            screens[c] = new View(screenStart, host->widget_list.count - screenStart);
            recordedRows[c] = rowOptions.ToArray();
            recordedDescriptions[c] = rowDescriptions.ToArray();
        }

        menu.VanillaCount = vanillaCount;
        menu.TotalCount = host->widget_list.count;
        menu.ModList = modList;
        menu.ModPages = screens;
        menu.PageRows = recordedRows;
        menu.PageRowDescriptions = recordedDescriptions;

        // Row storage is read only after all rows are appended, since appending may move it; each
        // view is then linked and given dividers on its own.
        Ui_settings.Widget* rows = Rows(host->widget_list);
        foreach (View view in screens.Prepend(modList))
        {
            LinkRows(rows + view.Start, view.Count);
            FixDividers(rows + view.Start, view.Count);
        }

        // Our rows stay hidden until a Mods screen shows them.
        SetVisible(rows + screensStart, menu.TotalCount - screensStart, false);
        // Rows past vanillaCount stay in storage; cutting the count takes them out of the host
        // list until a Mods screen points the list at them.
        host->widget_list.count = vanillaCount;
        // Built gates the tab and every per-frame Mods step.
        menu.Built = true;
    }

    private static unsafe Ui_settings.Widget* AddChoice(
        Ui_settings.Page* page, Array_String* seed, string nameKey,
        string[] valueKeys, string descriptionKey, uint screenStart)
    {
        Vec_float_3 baseHolder = ScreenBase(screenStart);
        Vec_float_3 incHolder = settingsRowIncrement;
        // The closure holds addresses of this method's locals, which are still live while
        // OperatorInvoke runs.
        Ui_settings__init_page___lambda_5 row = new() { page = &page, base_pos = &baseHolder, increment = &incHolder };

        Ui_settings.Widget* widget = row.OperatorInvoke(
            StringAllocator.GetMioString(nameKey), seed,
            StringAllocator.GetMioString(descriptionKey));

        // The copied seed's choices are resized to the option's value count and each is
        // overwritten with its localized string; with no value keys the list becomes empty.
        if (widget->choices.count != valueKeys.Length)
            widget->choices.resize((uint)valueKeys.Length);
        MioGame.String* choice = (MioGame.String*)widget->choices.data.data;
        for (int v = 0; v < valueKeys.Length; v++)
            choice[v] = *StringAllocator.GetMioString(valueKeys[v]);
        return widget;
    }

    private static unsafe Ui_settings.Widget* AddKeyBinding(
        Ui_settings.Page* page, string nameKey, Input_state.Binding* binding, uint screenStart)
    {
        Vec_float_3 baseHolder = ScreenBase(screenStart);
        Vec_float_3 incHolder = settingsRowIncrement;
        Ui_settings__init_page___lambda_4 row = new() { page = &page, base_pos = &baseHolder, increment = &incHolder };
        return row.OperatorInvoke(StringAllocator.GetMioString(nameKey), binding);
    }

    private static unsafe Ui_settings.Widget* AddButtonBinding(
        Ui_settings.Page* page, string nameKey, Input_state.Binding* binding, uint screenStart)
    {
        Vec_float_3 baseHolder = ScreenBase(screenStart);
        Vec_float_3 incHolder = settingsRowIncrement;
        Ui_settings__init_page___lambda_3 row = new() { page = &page, base_pos = &baseHolder, increment = &incHolder };
        // Same as AddKeyBinding, but through the lambda BuildScreens uses for controller rows.
        return row.OperatorInvoke(StringAllocator.GetMioString(nameKey), binding);
    }

    // Adds a row that opens the given settings page when confirmed.
    private static unsafe Ui_settings.Widget* AddGoto(
        Ui_settings.Page* page, string nameKey, int targetPage, uint screenStart)
    {
        Vec_float_3 baseHolder = ScreenBase(screenStart);
        Vec_float_3 incHolder = settingsRowIncrement;
        Ui_settings__init_page___lambda_2 row = new() { page = &page, base_pos = &baseHolder, increment = &incHolder };
        // targetPage is HostPage for the Mods row and OpenModTarget for every other row built
        // here.
        return row.OperatorInvoke(StringAllocator.GetMioString(nameKey), targetPage);
    }

    // Base for a row in a screen's own list, shifted back by the rows before it so the
    // screen's first row takes the first vertical slot.
    private static Vec_float_3 ScreenBase(uint rowsBefore) => new()
    {
        x = settingsBasePos.x - settingsRowIncrement.x * rowsBefore,
        y = settingsBasePos.y - settingsRowIncrement.y * rowsBefore,
        z = settingsBasePos.z - settingsRowIncrement.z * rowsBefore,
    };

    private static unsafe void Pre_sim_update_Prefix(Ui_settings* self, Node2* n, float dt)
    {
        // Capture starts before each update while the window is not yet initialised, and the
        // suffix ends it, so each capture covers one update.
        if (!self->initialized)
            BeginTabCapture();

        if (menus.TryGetValue((nint)self, out Menu? menu) && menu.Screen != Screen.Closed)
        {
            // Read before the game handles input, because by the suffix a confirmed row has
            // already switched the page; Navigate uses this index to know which row was confirmed.
            menu.HoveredBeforeUpdate = HoveredIndex(Host(self)->widget_list);
            if (menu.Screen == Screen.ModPage)
                ClearListeningControllerRow(self);
        }
    }

    private static unsafe void Pre_sim_update_Suffix(Ui_settings* self, Node2* n, float dt)
    {
        try
        {
            // Values are polled first so FinishReset, Navigate and SyncChangedRows see current
            // option state; the capture ends before Navigate can hand control to the tab.
            ModMenu.PollValues();
            EndTabCapture(self);

            if (menus.TryGetValue((nint)self, out Menu? menu) && menu.Built)
            {
                FinishReset(self, menu);
                Navigate(self, menu, dt);
                if (menu.Screen == Screen.ModPage)
                    SyncChangedRows(self, menu);
            }
            // widget_opened below 0 means no row is being edited, so pending config changes are
            // saved at that point.
            if (self->widget_opened < 0)
                ModMenuConfig.SaveIfDirty();
        }
        catch (Exception e)
        {
            ModMenu.Log($"Settings update failed: {e}");
        }
    }

    // Follows the game's page changes: the Mods row opens the mod list on the host
    // page, a mod list row opens that page's screen, a button row is pressed, going
    // back leaves one level, and any other page closes the Mods screens.
    private static unsafe void Navigate(Ui_settings* self, Menu menu, float dt)
    {
        // previousPage is the page recorded last frame; GoTo keeps this value in step when the
        // code itself changes the page.
        int previousPage = menu.LastPageOpened;
        int page = self->page_opened;
        menu.LastPageOpened = page;

        // With a tab present, page_opened below 0 and no exit means the cursor is at tab level,
        // which UpdateTabLevel handles.
        if (menu.Tab.n is not null && page < 0 && !self->exit)
        {
            UpdateTabLevel(self, menu, dt);
            return;
        }

        switch (menu.Screen)
        {
            case Screen.Closed:
                // A move from the Game page to HostPage is taken as the Mods row being confirmed.
                // Entering HostPage any other way after a Close restores the vanilla page.
                if (previousPage == GamePage && page == HostPage)
                    Show(self, menu, Screen.ModList, -1, 0);
                else if (page == HostPage && previousPage != HostPage && menu.Lingering is not null)
                    RestoreVanilla(self, menu);
                break;

            case Screen.ModList:
                if (self->exit || page < 0)
                    Close(self, menu);
                else if (page == ControllerPage)
                {
                    // Going back from the mod list returns to the tab when one exists; otherwise
                    // it returns to the Game page with the Mods row hovered.
                    if (menu.Tab.n is not null)
                    {
                        GoTo(self, menu, -1);
                        ReturnToTab(self, menu);
                    }
                    else
                    {
                        Close(self, menu);
                        GoTo(self, menu, GamePage);
                        SetHover(menu.ModsRow);
                    }
                }
                else if (page == OpenModTarget && previousPage == HostPage)
                {
                    // The confirmed mod-list row's index is also its page index, since the list
                    // has one row per page in order; GoTo then undoes the game's switch to page 0.
                    int index = menu.HoveredBeforeUpdate;
                    if (index >= 0 && index < menu.Pages.Length)
                    {
                        Show(self, menu, Screen.ModPage, index, 0);
                        GoTo(self, menu, HostPage);
                    }
                    else
                        Close(self, menu);
                }
                else if (page != HostPage)
                    Close(self, menu);
                break;

            case Screen.ModPage:
                if (self->exit || page < 0)
                    Close(self, menu);
                else if (page == ControllerPage)
                {
                    // Leaving a mod's page goes back to the Mods list, on that page's row.
                    Show(self, menu, Screen.ModList, -1, menu.OpenPage);
                    GoTo(self, menu, HostPage);
                }
                else if (page == OpenModTarget && previousPage == HostPage)
                {
                    // A button row was confirmed: stay on the page and press it.
                    GoTo(self, menu, HostPage);
                    // Refocus runs before Press, and a negative index refocuses row 0. Only a
                    // ButtonOption at the index is pressed; confirming other kinds just stays on
                    // the page.
                    int index = menu.HoveredBeforeUpdate;
                    ModMenuOption[] rows = menu.PageRows[menu.OpenPage];
                    Refocus(self, menu, Math.Max(index, 0));
                    if (index >= 0 && index < rows.Length && rows[index] is ButtonOption button)
                        button.Press();
                }
                else if (page != HostPage)
                    Close(self, menu);
                break;
        }
    }

    private static unsafe void GoTo(Ui_settings* self, Menu menu, int page)
    {
        // Also sets LastPageOpened so the next Navigate does not treat this forced change as a new
        // transition.
        self->page_opened = page;
        menu.LastPageOpened = page;
    }

    // Moves the hover to the given row of the host page, clearing it everywhere else.
    private static unsafe void Refocus(Ui_settings* self, Menu menu, int index)
    {
        Ui_settings.Page* host = Host(self);
        Ui_settings.Widget* rows = Rows(host->widget_list);
        uint count = host->widget_list.count;
        if (count == 0)
            return;

        // Example: with 3 rows, index 7 is clamped to row 2.
        index = Math.Clamp(index, 0, (int)count - 1);
        // Hover is cleared across the whole row storage and on pages 0 to HostPage - 1, so only
        // the chosen row stays hovered.
        ClearHover(Rows(menu.VanillaHeader), menu.TotalCount);
        for (int i = 0; i < HostPage; i++)
            ClearHover(Rows(Pages(self)[i].widget_list), Pages(self)[i].widget_list.count);
        SetHover(rows[index].node);

        if (menu.Screen == Screen.ModPage)
            SetDescription(host, menu.PageRowDescriptions[menu.OpenPage][index]);
    }

    // Gives the host page its vanilla rows back; the rows that were shown stay
    // visible until the vanilla page is next opened.
    private static unsafe void Close(Ui_settings* self, Menu menu)
    {
        if (menu.Screen == Screen.Closed)
            return;
        Ui_settings.Page* host = Host(self);
        // Pointer subtraction gives the shown slice's start in rows; for example, a screen at rows
        // 10 to 12 gives Lingering View(10, 3), which RestoreVanilla hides later.
        menu.Lingering = new View((uint)(Rows(host->widget_list) - Rows(menu.VanillaHeader)), host->widget_list.count);
        host->widget_list = menu.VanillaHeader;
        // Hover is cleared from every Mods row so none is still lit when it is shown again.
        ClearHover(Rows(menu.VanillaHeader) + menu.VanillaCount, menu.TotalCount - menu.VanillaCount);
        menu.Screen = Screen.Closed;
        menu.OpenPage = -1;
        ModMenuConfig.SaveIfDirty();
    }

    private static unsafe void RestoreVanilla(Ui_settings* self, Menu menu)
    {
        // Hides the slice shown last, shows again the vanilla nodes HideIfShown hid, and returns
        // the scroll padding to its recorded value; each is cleared, so a second call does
        // nothing.
        if (menu.Lingering is { } lingering)
        {
            SetVisible(Rows(menu.VanillaHeader) + lingering.Start, lingering.Count, false);
            menu.Lingering = null;
        }
        foreach (nint node in menu.HiddenVanilla)
            MioGame.GlobalFunctions.game.common.toggle_node((Node2*)node, true);
        menu.HiddenVanilla.Clear();

        Ui_scroll_rect* scroll = Host(self)->scroll.d;
        if (menu.VanillaBottomPad is { } pad && scroll is not null)
            scroll->pad.w = pad;
        menu.VanillaBottomPad = null;
    }

    // A widget list over one view of the host page's full row storage.
    private static unsafe Array_Ui_settings__Widget Header(Menu menu, View view)
    {
        // Count and capacity both equal the view's length, and the data pointer aims into
        // VanillaHeader's storage, so no rows are copied.
        Array_Ui_settings__Widget header = default;
        header.count = view.Count;
        header.capacity = view.Count;
        header.data.data = (byte*)(Rows(menu.VanillaHeader) + view.Start);
        return header;
    }

    private static unsafe void SyncRows(Ui_settings.Widget* rows, ModMenuOption[] rowOptions)
    {
        // Copies each Choice option's Index into the row at the same position and clears its
        // RowNeedsSync; other kinds are skipped.
        for (int i = 0; i < rowOptions.Length; i++)
        {
            ModMenuOption option = rowOptions[i];
            if (option.RowKind == ModMenuRowKind.Choice)
            {
                rows[i].current_choice = option.Index;
                option.RowNeedsSync = false;
            }
        }
    }

    private static unsafe void SyncChangedRows(Ui_settings* self, Menu menu)
    {
        // Same as SyncRows, but only for options flagged RowNeedsSync, run every update while a
        // mod page is shown; host list row i is the open page's option i.
        ModMenuOption[] rowOptions = menu.PageRows[menu.OpenPage];
        Ui_settings.Widget* rows = Rows(Host(self)->widget_list);
        for (int i = 0; i < rowOptions.Length; i++)
        {
            ModMenuOption option = rowOptions[i];
            if (option.RowKind == ModMenuRowKind.Choice && option.RowNeedsSync)
            {
                rows[i].current_choice = option.Index;
                option.RowNeedsSync = false;
            }
        }
    }

    /// <summary>
    /// The host page's widget_list is the one swapped between the vanilla rows and the Mods views.
    /// </summary>
    private static unsafe Ui_settings.Page* Host(Ui_settings* self) => &Pages(self)[HostPage];

    private static unsafe Ui_settings.Widget* Rows(Array_Ui_settings__Widget list) =>
        (Ui_settings.Widget*)list.data.data;

    private static unsafe void HideIfShown(Node2* node, Menu menu)
    {
        if (node is null)
            return;
        // Nodes already hidden, directly or through a parent, are skipped, so RestoreVanilla shows
        // again only nodes this method hid.
        if ((node->flags & (Node2.Flags.Hidden_bit | Node2.Flags.Hidden_by_parent_bit)) != 0)
            return;
        MioGame.GlobalFunctions.game.common.toggle_node(node, false);
        menu.HiddenVanilla.Add((nint)node);
    }

    // Raises the scroll area's bottom padding so the longest description of the
    // shown screen fits between the last row and the description text.
    private static unsafe void FitAboveDescription(Ui_settings.Page* host, Menu menu, Screen screen, int page)
    {
        Ui_scroll_rect* scroll = host->scroll.d;
        Ui_text_node* description = host->description_node.d;
        if (scroll is null || host->scroll.n is null)
            return;

        // The vanilla padding is recorded on first use and reused, so repeated fits never build on
        // an already raised value.
        menu.VanillaBottomPad ??= scroll->pad.w;
        float vanillaPad = menu.VanillaBottomPad.Value;

        IEnumerable<string> descriptions = screen == Screen.ModList
            ? menu.Pages.Select(p => p.Description)
            : menu.PageRowDescriptions[page];

        // Fallbacks of 30 and 900 apply when the description node is missing or reports no
        // positive size.
        float fontSize = description is not null && description->font_size > 0 ? description->font_size : 30f;
        float maxWidth = description is not null && description->max_width > 0 ? description->max_width : 900f;
        // For an empty list, DefaultIfEmpty supplies one null entry, which EstimateLines counts as
        // 0 lines.
        int lines = descriptions.DefaultIfEmpty().Max(d => EstimateLines(d!, fontSize, maxWidth));
        if (lines == 0 || host->description_node.n is null)
        {
            scroll->pad.w = vanillaPad;
            return;
        }

        float scrollBottom = host->scroll.n->_transform.translation.y - scroll->dim.y / 2;
        float descriptionTop = host->description_node.n->_transform.translation.y
                               + lines * fontSize * LineHeightPerFontSize;
        // Example: a scroll centred at y -100 with height 600 ends at -400, and a description at
        // -500 with 2 lines of 30 points reaches -416. The padding becomes max(vanilla, -416 + 30
        // + 400 = 14).
        scroll->pad.w = Math.Max(vanillaPad, descriptionTop + DescriptionGap - scrollBottom);
    }

    // Word-wrapped line count, assuming every character is half the font size wide.
    private static int EstimateLines(string text, float fontSize, float maxWidth)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        // At least one character per line, even for very small widths.
        int charsPerLine = Math.Max(1, (int)(maxWidth / (fontSize * CharWidthPerFontSize)));
        int lines = 0;
        // Each newline-separated paragraph, empty ones included, adds a line, and an overlong word
        // is never split. Example at 5 characters per line: "aaa bbb" gives width 3, then 3 + 1 +
        // 3 = 7 > 5, so 2 lines.
        foreach (string paragraph in text.Split('\n'))
        {
            lines++;
            int width = 0;
            foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int next = width == 0 ? word.Length : width + 1 + word.Length;
                if (next > charsPerLine && width > 0)
                {
                    lines++;
                    width = word.Length;
                }
                else
                    width = next;
            }
        }
        return lines;
    }

    private static unsafe void Apply_new_keyboard_mouse_binding_Hook(
        On_Ui_settings.orig_apply_new_keyboard_mouse_binding orig, Ui_settings* self,
        Ui_settings.Widget* widget, Input_state.Binding newBinding)
    {
        // Rows that are not Mods keybinds go straight to the game.
        if (!TryGetKeybind(widget, out KeybindOption? keybind))
        {
            orig(self, widget, newBinding);
            return;
        }
        // The guard records bindings from page 3's list and the host list before the game applies
        // the change, and writes them back on dispose. That happens after the keybind option has
        // taken the new key and mouse button.
        using (new BindingGuard(self, widget))
        {
            orig(self, widget, newBinding);
            keybind.ApplyKeyboardMouse(newBinding.key_primary, newBinding.mouse_btn);
        }
    }

    private static unsafe void Apply_new_button_binding_Hook(
        On_Ui_settings.orig_apply_new_button_binding orig, Ui_settings* self,
        Ui_settings.Widget* widget, Input_state.Binding newBinding)
    {
        if (!TryGetKeybind(widget, out KeybindOption? keybind))
        {
            orig(self, widget, newBinding);
            return;
        }
        using (new BindingGuard(self, widget))
        {
            orig(self, widget, newBinding);
            // Same flow for a controller button, passing on only gamepad_button.
            keybind.ApplyButton(newBinding.gamepad_button);
        }
    }

    // While one of our controller rows waits for a button, a key press clears its
    // binding and stops listening.
    private static unsafe void ClearListeningControllerRow(Ui_settings* self)
    {
        // Acts only while a row is listening for input and its index is inside the host list.
        if (!self->listening_input || self->widget_opened < 0)
            return;
        Ui_settings.Page* host = Host(self);
        if (self->widget_opened >= host->widget_list.count)
            return;
        Ui_settings.Widget* row = &Rows(host->widget_list)[self->widget_opened];
        if (row->kind != Ui_settings.Widget.Kind.Button_binding || !TryGetKeybind(row, out KeybindOption? keybind))
            return;

        // The press is consumed by clearing its flag; then the binding is cleared, the row stops
        // listening and closes.
        ref Input_btn clear = ref Globals.input.game.kb.keys.keys.data[(int)KeybindOption.ClearKey];
        if (!clear.pressed)
            return;
        clear.pressed = false;
        keybind.ClearButton();
        self->listening_input = false;
        self->widget_opened = -1;
        Globals.audio.game.play_sfx_ui(Sfx_ui.e);
    }

    private static unsafe bool TryGetKeybind(Ui_settings.Widget* widget, [NotNullWhen(true)] out KeybindOption? keybind)
    {
        keybind = null;
        // A widget with no binding pointer, or one not registered by BuildScreens, is not a Mods
        // keybind.
        return widget is not null
               && widget->p_key_binding is not null
               && keybinds.TryGetValue((nint)widget->p_key_binding, out keybind);
    }

    // On a Mods screen the reset prompt resets only the open mod page; on the mod list
    // it does nothing.
    private static unsafe void Open_confirm_window_Hook(On_Ui_settings.orig_open_confirm_window orig, Ui_settings* self)
    {
        try
        {
            // Applies only while a Mods screen is shown and a page is open; otherwise the game's
            // reset runs unchanged.
            if (menus.TryGetValue((nint)self, out Menu? menu) && menu.Screen != Screen.Closed && self->page_opened >= 0)
            {
                if (menu.Screen == Screen.ModPage)
                {
                    orig(self);
                    // The reset itself waits for FinishReset, which acts once the confirm window
                    // has closed.
                    menu.ResetPending = true;
                }
                // wait_reset is cleared on both Mods screens; on the mod list the window is never
                // opened.
                self->wait_reset = false;
                return;
            }
        }
        catch (Exception e)
        {
            ModMenu.Log($"reset failed: {e}");
            // On failure the game's reset is skipped as well, with wait_reset cleared.
            self->wait_reset = false;
            return;
        }
        orig(self);
    }

    private static unsafe void FinishReset(Ui_settings* self, Menu menu)
    {
        // Waits while the window is open, then drops the flag even if the answer was no or the mod
        // page has since closed.
        if (!menu.ResetPending || self->confirm_window.window_open)
            return;
        menu.ResetPending = false;
        if (self->confirm_window.result && menu.Screen == Screen.ModPage)
        {
            ModMenuPage page = menu.Pages[menu.OpenPage];
            page.ResetToDefaults();
            ModMenu.Log("reset " + page.ModId + " to defaults");
        }
    }

    private static unsafe void SetDescription(Ui_settings.Page* page, string text)
    {
        if (page->description_node.n is null)
            return;
        // A null text is shown as an empty string.
        MioGame.GlobalFunctions.game.ui.set_text(page->description_node.n, *StringAllocator.GetMioString(text ?? ""));
    }

    private static unsafe void SetHover(TNode_Ui_interactive_node row)
    {
        if (row.n is null)
            return;
        // Only Is_interactive is set, the flag used here as hover; a null row or null interactive
        // node is skipped.
        Ui_interactive_node* n = row.d;
        if (n is not null)
            n->rt_flags |= Ui_interactive_node.Rt_flags.Is_interactive;
    }

    /// <summary>
    /// A slice of the host page's row storage: Start is the first row index and Count the number of
    /// rows.
    /// </summary>
    private readonly record struct View(uint Start, uint Count);

    /// <summary>
    /// Per-window state shared by all the hooks, created by BuildModsRow and filled in by
    /// BuildScreens.
    /// </summary>
    private sealed class Menu
    {
        public TNode_Ui_interactive_node ModsRow;
        /// <summary>
        /// Tab node built from the captured prefabs; a null n means there is no tab and back goes
        /// to the Mods row.
        /// </summary>
        public TNode_Ui_interactive_node Tab;
        public bool Previewing;
        public float PreviewFade;
        public bool Built;
        /// <summary>
        /// Example: 8 vanilla rows, 2 mod-list rows and 5 page rows give VanillaCount 8 and
        /// TotalCount 15.
        /// </summary>
        public uint VanillaCount;
        public uint TotalCount;
        public View ModList;
        public Screen Screen;
        /// <summary>
        /// The host page's vanilla widget list, whose storage also holds every Mods row; Close puts
        /// it back.
        /// </summary>
        public Array_Ui_settings__Widget VanillaHeader;
        /// <summary>
        /// Slice left visible by Close until RestoreVanilla hides it.
        /// </summary>
        public View? Lingering;
        /// <summary>
        /// Padding as it was before FitAboveDescription changed it; null when untouched or after a
        /// restore.
        /// </summary>
        public float? VanillaBottomPad;
        public bool ResetPending;
        public ModMenuPage[] Pages = System.Array.Empty<ModMenuPage>();
        public View[] ModPages = System.Array.Empty<View>();
        public ModMenuOption[][] PageRows = System.Array.Empty<ModMenuOption[]>();
        public string[][] PageRowDescriptions = System.Array.Empty<string[]>();
        /// <summary>
        /// -1 when no page is open; otherwise the index into Pages, ModPages, PageRows and
        /// PageRowDescriptions.
        /// </summary>
        public int OpenPage = -1;
        /// <summary>
        /// int.MinValue matches no page, so the first Navigate sees no transition.
        /// </summary>
        public int LastPageOpened = int.MinValue;
        /// <summary>
        /// Row hovered at the last prefix that ran while a Mods screen was shown; -1 until that
        /// happens.
        /// </summary>
        public int HoveredBeforeUpdate = -1;
        /// <summary>
        /// Vanilla nodes hidden by HideIfShown, which RestoreVanilla shows again.
        /// </summary>
        public readonly List<nint> HiddenVanilla = new();
    }

    private readonly partial struct BindingGuard : IDisposable
    {
        /// <summary>
        /// Binding addresses and values to write back on dispose.
        /// </summary>
        private readonly List<(nint Address, Input_state.Binding Binding)> saved;

        public unsafe BindingGuard(Ui_settings* self, Ui_settings.Widget* rebound)
        {
            // Created before Save, which fills it.
            saved = new();
            Save(Pages(self)[3].widget_list, rebound->p_key_binding);
            Save(Host(self)->widget_list, rebound->p_key_binding);
        }

        public unsafe void Dispose()
        {
            // Writes each saved value back in the order it was recorded.
            foreach ((nint address, Input_state.Binding binding) in saved)
                *(Input_state.Binding*)address = binding;
        }
    }

    /// <summary>
    /// Which Mods view the host list shows; Closed means it holds the vanilla rows.
    /// </summary>
    private enum Screen
    {
        Closed = 0,
        ModList = 1,
        ModPage = 2,
    }
}
