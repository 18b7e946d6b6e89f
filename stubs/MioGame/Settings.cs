// Stand-in for the game's Settings window (Ui_settings), its row builders and the world that
// instantiates its prefabs: the structs as the loader's binding has them, and the window's
// behaviour in plain form: tabs, pages, rows, the cursor, rebinding and the reset prompt.
using System.Runtime.CompilerServices;
using On.MioGame;

namespace MioGame;

public unsafe struct World
{
    public Array_Node2_ptr dirty_nodes;

    internal const uint TabPrefab = 1, RowPrefab = 2, LabelName = 1, LineName = 3296830565u;

    // Each prefab is a root with an interactive part and children with these names.
    private static readonly Dictionary<uint, uint[]> Prefabs = new()
    {
        [TabPrefab] = [LabelName],
        [RowPrefab] = [LineName],
    };

    public Node2* instantiate_tree(Prefab_ref* path, Node2* parent, Zone* zone)
    {
        World* self = (World*)Unsafe.AsPointer(ref this);
        var point = On_World.instantiate_tree;
        point.Prefix?.Invoke(self, path, parent, zone);
        Node2* tree = point.Chain(Instantiate, (hook, orig) => (w, p, n, z) => hook(orig, w, p, n, z))(self, path, parent, zone);
        point.Suffix?.Invoke(self, path, parent, zone);
        return tree;
    }

    private static Node2* Instantiate(World* self, Prefab_ref* path, Node2* parent, Zone* zone)
    {
        Node2* root = Native.AddNode(parent, 0);
        root->interactive = Native.Alloc<Ui_interactive_node>();
        foreach (uint name in Prefabs[path->hash])
            Native.AddNode(root, name);
        return root;
    }
}

public unsafe struct Ui_settings
{
    public bool initialized;
    public bool exit;
    public bool listening_input;
    public bool wait_reset;
    public bool page_choice_first_sfx_passed;
    public int page_opened;
    public int widget_opened;
    public Confirm_window confirm_window;
    public Page_list pages;
    /// <summary>The node that holds the tabs; null in a window without a tab bar.</summary>
    public Node2* tab_bar;

    internal const int PageCount = 7, HostPage = 6, ControllerPage = 4;

    // The title keys of the top-level pages, which have tabs; page 6 is reached from page 4.
    internal static readonly string[] Titles =
    [
        "UI_MENU_SETTINGS_GAME_TITLE", "UI_MENU_SETTINGS_VIDEO_TITLE", "UI_MENU_SETTINGS_AUDIO_TITLE",
        "UI_MENU_SETTINGS_KEYBOARD_TITLE", "UI_MENU_SETTINGS_CONTROLLER_TITLE", "UI_MENU_SETTINGS_ACCESSIBILITY_TITLE",
    ];

    private static readonly Array_String* YesNo = AddStrings();
    private static readonly bool* ShowHints = Native.Alloc<bool>();

    public enum Cat
    {
        game,
        video,
        audio,
        keyboard,
        controller,
        accessibility,
        controller_bindings,
    }

    public struct Confirm_window
    {
        public bool window_open;
        public bool result;
    }

    [InlineArray(PageCount)]
    public struct Page_list
    {
        private Page element;
    }

    public struct Page
    {
        public Array_Ui_settings__Widget widget_list;
        /// <summary>The page's tab.</summary>
        public TNode_Ui_interactive_node cat_choice;
        public TNode_Ui_group_node contents;
        public TNode_Ui_scroll_rect scroll;
        public TNode_Ui_text_node description_node;
    }

    public struct Widget
    {
        public Kind kind;
        public String name;
        public String description;
        public TNode_Ui_interactive_node node;
        public Array_String choices;
        public int current_choice;
        public bool* p_bool;
        public int* p_choice;
        public Input_state.Binding* p_key_binding;
        public int target_page;

        public enum Kind
        {
            Choice,
            Goto,
            Key_binding,
            Button_binding,
        }
    }

    // Registers the game's English texts and gives the values of a Yes/No row.
    private static Array_String* AddStrings()
    {
        Localization.AddString("UI_MENU_SETTINGS_BOOL_NO", "No");
        Localization.AddString("UI_MENU_SETTINGS_BOOL_YES", "Yes");
        string[] titles = ["Game", "Video", "Audio", "Keyboard", "Controller", "Accessibility"];
        for (int i = 0; i < titles.Length; i++)
            Localization.AddString(Titles[i], titles[i]);
        Array_String* values = Native.Alloc<Array_String>();
        values->resize(2);
        ((String*)values->data.data)[0] = *StringAllocator.GetMioString("UI_MENU_SETTINGS_BOOL_NO");
        ((String*)values->data.data)[1] = *StringAllocator.GetMioString("UI_MENU_SETTINGS_BOOL_YES");
        return values;
    }

    private Ui_settings* Self => (Ui_settings*)Unsafe.AsPointer(ref this);

    internal static Page* Pages(Ui_settings* self) => (Page*)&self->pages;

    internal static Widget* Rows(Page* page) => (Widget*)page->widget_list.data.data;

    public void init_page(Page* page, Cat c)
    {
        var point = On_Ui_settings.init_page;
        point.Prefix?.Invoke(Self, page, c);
        point.Chain(InitPage, (hook, orig) => (s, p, cat) => hook(orig, s, p, cat))(Self, page, c);
        point.Suffix?.Invoke(Self, page, c);
    }

    public void pre_sim_update(Node2* n, float dt)
    {
        var point = On_Ui_settings.pre_sim_update;
        point.Prefix?.Invoke(Self, n, dt);
        point.Chain(Update, (hook, orig) => (s, node, delta) => hook(orig, s, node, delta))(Self, n, dt);
        point.Suffix?.Invoke(Self, n, dt);
    }

    public void open_confirm_window()
    {
        var point = On_Ui_settings.open_confirm_window;
        point.Prefix?.Invoke(Self);
        point.Chain(s =>
        {
            s->confirm_window.window_open = true;
            s->wait_reset = true;
        }, (hook, orig) => s => hook(orig, s))(Self);
        point.Suffix?.Invoke(Self);
    }

    public void apply_new_keyboard_mouse_binding(Widget* widget, Input_state.Binding binding)
    {
        var point = On_Ui_settings.apply_new_keyboard_mouse_binding;
        point.Prefix?.Invoke(Self, widget, binding);
        point.Chain((s, w, b) => Apply(s, w, b, true), (hook, orig) => (s, w, b) => hook(orig, s, w, b))(Self, widget, binding);
        point.Suffix?.Invoke(Self, widget, binding);
    }

    public void apply_new_button_binding(Widget* widget, Input_state.Binding binding)
    {
        var point = On_Ui_settings.apply_new_button_binding;
        point.Prefix?.Invoke(Self, widget, binding);
        point.Chain((s, w, b) => Apply(s, w, b, false), (hook, orig) => (s, w, b) => hook(orig, s, w, b))(Self, widget, binding);
        point.Suffix?.Invoke(Self, widget, binding);
    }

    // The vanilla rows: a Yes/No row on Game, key bindings on Keyboard, a goto row to page 6 on
    // Controller, button bindings on page 6.
    private static void InitPage(Ui_settings* self, Page* page, Cat c)
    {
        Vec_float_3 basePos = new() { x = 95, y = -36 }, increment = new() { y = -60 };
        page->contents = new() { n = Native.AddNode(null, 0), d = Native.Alloc<Ui_group_node>() };
        page->description_node = new() { n = Native.AddNode(null, 0), d = Native.Alloc<Ui_text_node>() };
        if (c == Cat.game)
        {
            Ui_settings__init_page___lambda_5 choice = new() { page = &page, base_pos = &basePos, increment = &increment };
            Widget* row = choice.OperatorInvoke(StringAllocator.GetMioString("Show hints"), YesNo,
                                                StringAllocator.GetMioString("Shows hints while playing."));
            row->p_bool = ShowHints;
            row->current_choice = *ShowHints ? 1 : 0;
        }
        else if (c == Cat.controller)
            new Ui_settings__init_page___lambda_2 { page = &page, base_pos = &basePos, increment = &increment }
                .OperatorInvoke(StringAllocator.GetMioString("Button bindings"), HostPage);
        else if (c is Cat.keyboard or Cat.controller_bindings)
        {
            foreach (Action action in Enum.GetValues<Action>())
            {
                String* name = StringAllocator.GetMioString(action == Action.g ? "confirm" : action.ToString());
                var binding = (Input_state.Binding*)Unsafe.AsPointer(ref Globals.input.game.bindings.data[(int)action]);
                if (c == Cat.keyboard)
                    new Ui_settings__init_page___lambda_4 { page = &page, base_pos = &basePos, increment = &increment }.OperatorInvoke(name, binding);
                else
                    new Ui_settings__init_page___lambda_3 { page = &page, base_pos = &basePos, increment = &increment }.OperatorInvoke(name, binding);
            }
        }
        Link(Rows(page), page->widget_list.count);
    }

    // Links each row to the rows above and below it.
    private static void Link(Widget* rows, uint count)
    {
        for (uint i = 0; i < count; i++)
        {
            rows[i].node.d->up = i > 0 ? rows[i - 1].node : default;
            rows[i].node.d->down = i + 1 < count ? rows[i + 1].node : default;
        }
    }

    internal static Widget* AddRow(Page** page, Vec_float_3* basePos, Vec_float_3* increment, Widget.Kind kind, String* name)
    {
        Array_Ui_settings__Widget* list = &(*page)->widget_list;
        uint index = list->count;
        Native.Reserve(ref list->data, ref list->capacity, index + 1, sizeof(Widget));
        list->count++;
        Widget* row = (Widget*)list->data.data + index;
        *row = new Widget { kind = kind, name = *name };
        Prefab_ref prefab = new() { hash = World.RowPrefab };
        Node2* node = Game_loop.World->instantiate_tree(&prefab, (*page)->contents.n, null);
        node->_transform.translation = new()
        {
            x = basePos->x + increment->x * index,
            y = basePos->y + increment->y * index,
            z = basePos->z + increment->z * index,
        };
        row->node = new() { n = node, d = node->interactive };
        return row;
    }

    private static void Update(Ui_settings* self, Node2* n, float dt)
    {
        ref Input_state.Game input = ref Globals.input.game;
        if (!self->initialized)
            Init(self);
        else if (self->confirm_window.window_open)
        {
            if (!input.pressed(Action.g) && !input.pressed(Action.back))
                return;
            self->confirm_window.result = input.pressed(Action.g);
            self->confirm_window.window_open = false;
            if (self->wait_reset && self->confirm_window.result)
                ResetPage(&Pages(self)[self->page_opened]);
            self->wait_reset = false;
        }
        else if (self->listening_input)
            Listen(self, &Rows(&Pages(self)[self->page_opened])[self->widget_opened]);
        else if (self->page_opened < 0)
            UpdateTabs(self, ref input);
        else
            UpdatePage(self, &Pages(self)[self->page_opened], ref input);
    }

    private static void Init(Ui_settings* self)
    {
        if (self->tab_bar != null)
        {
            Prefab_ref prefab = new() { hash = World.TabPrefab };
            Node2* last = null;
            for (int c = 0; c < Titles.Length; c++)
            {
                Node2* tab = Game_loop.World->instantiate_tree(&prefab, self->tab_bar, null);
                tab->_transform.translation.x = 200 * c;
                GlobalFunctions.game.ui.set_text(tab->first_child, *StringAllocator.GetMioString(Titles[c]));
                Pages(self)[c].cat_choice = new() { n = tab, d = tab->interactive };
                if (last != null)
                {
                    last->interactive->right = Pages(self)[c].cat_choice;
                    tab->interactive->left = Pages(self)[c - 1].cat_choice;
                }
                last = tab;
            }
            self->tab_bar->first_child->interactive->rt_flags |= Ui_interactive_node.Rt_flags.Is_interactive;
        }
        for (int c = 0; c < PageCount; c++)
            self->init_page(&Pages(self)[c], (Cat)c);
        self->initialized = true;
        if (self->page_opened >= 0)
            Open(self, self->page_opened);
    }

    // The tab level: left and right move between tabs, confirm opens the hovered tab's page.
    private static void UpdateTabs(Ui_settings* self, ref Input_state.Game input)
    {
        Node2* tab = self->tab_bar->first_child;
        while (tab != null && !Hovered(tab->interactive))
            tab = tab->next_sibling;
        if (input.pressed(Action.back))
            self->exit = true;
        else if (tab == null)
            return;
        else if (input.pressed(Action.left) || input.pressed(Action.right))
            Move(tab->interactive, input.pressed(Action.left) ? tab->interactive->left : tab->interactive->right);
        else if (input.pressed(Action.g))
            for (int c = 0; c < PageCount; c++)
                if (Pages(self)[c].cat_choice.n == tab)
                    Open(self, c);
    }

    private static void UpdatePage(Ui_settings* self, Page* page, ref Input_state.Game input)
    {
        Widget* rows = Rows(page);
        int hovered = 0;
        while (hovered < page->widget_list.count && !Hovered(rows[hovered].node.d))
            hovered++;
        Widget* row = hovered < page->widget_list.count ? &rows[hovered] : null;

        if (input.pressed(Action.back))
        {
            if (self->page_opened == HostPage)
                Open(self, ControllerPage);
            else if (self->tab_bar != null)
                self->page_opened = -1;
            else
                self->exit = true;
        }
        else if (input.pressed(Action.reset))
            self->open_confirm_window();
        else if (row == null)
            return;
        else if (input.pressed(Action.up) || input.pressed(Action.down))
        {
            TNode_Ui_interactive_node next = input.pressed(Action.up) ? row->node.d->up : row->node.d->down;
            if (Move(row->node.d, next))
                for (uint i = 0; i < page->widget_list.count; i++)
                    if (rows[i].node.d == next.d)
                        GlobalFunctions.game.ui.set_text(page->description_node.n, rows[i].description);
        }
        else if (row->kind == Widget.Kind.Choice && (input.pressed(Action.left) || input.pressed(Action.right)))
            Choose(row, row->current_choice + (input.pressed(Action.left) ? -1 : 1));
        else if (!input.pressed(Action.g))
            return;
        else if (row->kind == Widget.Kind.Goto)
            Open(self, row->target_page);
        else if (row->kind != Widget.Kind.Choice)
        {
            self->listening_input = true;
            self->widget_opened = hovered;
        }
    }

    // While a binding row listens: a keyboard row takes the next key or mouse button, a
    // controller row the next gamepad button.
    private static void Listen(Ui_settings* self, Widget* row)
    {
        ref Input_state.Game input = ref Globals.input.game;
        for (int i = 1; i < 512; i++)
        {
            if (row->kind == Widget.Kind.Key_binding && input.kb.keys.keys.data[i].pressed)
                self->apply_new_keyboard_mouse_binding(row, new() { key_primary = (Key)i });
            else if (row->kind == Widget.Kind.Key_binding && input.mouse.buttons.data[i].pressed)
                self->apply_new_keyboard_mouse_binding(row, new() { mouse_btn = (Mouse_button)i });
            else if (row->kind == Widget.Kind.Button_binding && input.pad.buttons.data[i].pressed)
                self->apply_new_button_binding(row, new() { gamepad_button = (Gamepad_button)i });
            else
                continue;
            return;
        }
    }

    // Writes the new input into the row's binding and takes it from every other binding row, so
    // that no two actions share one input.
    private static void Apply(Ui_settings* self, Widget* widget, Input_state.Binding binding, bool keyboard)
    {
        Input_state.Binding* own = widget->p_key_binding;
        for (int c = 0; c < PageCount; c++)
            for (uint i = 0; i < Pages(self)[c].widget_list.count; i++)
            {
                Input_state.Binding* other = Rows(&Pages(self)[c])[i].p_key_binding;
                if (other == null || other == own)
                    continue;
                if (keyboard && binding.key_primary != Key.Key_dummy && other->key_primary == binding.key_primary)
                    other->key_primary = Key.Key_dummy;
                if (keyboard && binding.mouse_btn != Mouse_button.Mouse_none && other->mouse_btn == binding.mouse_btn)
                    other->mouse_btn = Mouse_button.Mouse_none;
                if (!keyboard && other->gamepad_button == binding.gamepad_button)
                    other->gamepad_button = Gamepad_button.Btn_none;
            }
        if (keyboard)
        {
            own->key_primary = binding.key_primary;
            own->mouse_btn = binding.mouse_btn;
        }
        else
            own->gamepad_button = binding.gamepad_button;
        self->listening_input = false;
        self->widget_opened = -1;
    }

    private static void Choose(Widget* row, int choice)
    {
        row->current_choice = Math.Clamp(choice, 0, (int)row->choices.count - 1);
        if (row->p_bool != null)
            *row->p_bool = row->current_choice != 0;
        else if (row->p_choice != null)
            *row->p_choice = row->current_choice;
    }

    private static void ResetPage(Page* page)
    {
        for (uint i = 0; i < page->widget_list.count; i++)
            if (Rows(page)[i].kind == Widget.Kind.Choice)
                Choose(&Rows(page)[i], 0);
    }

    // Opens a page with the cursor on its first row.
    private static void Open(Ui_settings* self, int c)
    {
        Page* page = &Pages(self)[c];
        self->page_opened = c;
        for (uint i = 0; i < page->widget_list.count; i++)
            Rows(page)[i].node.d->rt_flags &= ~Ui_interactive_node.Rt_flags.Is_interactive;
        if (page->widget_list.count == 0)
            return;
        Rows(page)->node.d->rt_flags |= Ui_interactive_node.Rt_flags.Is_interactive;
        GlobalFunctions.game.ui.set_text(page->description_node.n, Rows(page)->description);
    }

    internal static bool Hovered(Ui_interactive_node* node) =>
        node != null && (node->rt_flags & Ui_interactive_node.Rt_flags.Is_interactive) != 0;

    private static bool Move(Ui_interactive_node* from, TNode_Ui_interactive_node to)
    {
        if (to.d == null)
            return false;
        from->rt_flags &= ~Ui_interactive_node.Rt_flags.Is_interactive;
        to.d->rt_flags |= Ui_interactive_node.Rt_flags.Is_interactive;
        return true;
    }
}

/// <summary>Builds a goto row, which opens a page when confirmed.</summary>
public unsafe struct Ui_settings__init_page___lambda_2
{
    public Ui_settings.Page** page;
    public Vec_float_3* base_pos;
    public Vec_float_3* increment;

    public Ui_settings.Widget* OperatorInvoke(String* name, int target)
    {
        Ui_settings.Widget* row = Ui_settings.AddRow(page, base_pos, increment, Ui_settings.Widget.Kind.Goto, name);
        row->target_page = target;
        return row;
    }
}

/// <summary>Builds a button-binding row.</summary>
public unsafe struct Ui_settings__init_page___lambda_3
{
    public Ui_settings.Page** page;
    public Vec_float_3* base_pos;
    public Vec_float_3* increment;

    public Ui_settings.Widget* OperatorInvoke(String* name, Input_state.Binding* binding)
    {
        Ui_settings.Widget* row = Ui_settings.AddRow(page, base_pos, increment, Ui_settings.Widget.Kind.Button_binding, name);
        row->p_key_binding = binding;
        return row;
    }
}

/// <summary>Builds a key-binding row.</summary>
public unsafe struct Ui_settings__init_page___lambda_4
{
    public Ui_settings.Page** page;
    public Vec_float_3* base_pos;
    public Vec_float_3* increment;

    public Ui_settings.Widget* OperatorInvoke(String* name, Input_state.Binding* binding)
    {
        Ui_settings.Widget* row = Ui_settings.AddRow(page, base_pos, increment, Ui_settings.Widget.Kind.Key_binding, name);
        row->p_key_binding = binding;
        return row;
    }
}

/// <summary>Builds a choice row with a copy of the values.</summary>
public unsafe struct Ui_settings__init_page___lambda_5
{
    public Ui_settings.Page** page;
    public Vec_float_3* base_pos;
    public Vec_float_3* increment;

    public Ui_settings.Widget* OperatorInvoke(String* name, Array_String* values, String* description)
    {
        var self = (Ui_settings__init_page___lambda_5*)Unsafe.AsPointer(ref this);
        var point = On_Ui_settings__init_page___lambda_5.OperatorInvoke;
        point.Prefix?.Invoke(self, name, values, description);
        Ui_settings.Widget* row = point.Chain(AddChoice, (hook, orig) => (s, n, v, d) => hook(orig, s, n, v, d))(self, name, values, description);
        point.Suffix?.Invoke(self, name, values, description);
        return row;
    }

    private static Ui_settings.Widget* AddChoice(Ui_settings__init_page___lambda_5* self, String* name, Array_String* values, String* description)
    {
        Ui_settings.Widget* row = Ui_settings.AddRow(self->page, self->base_pos, self->increment, Ui_settings.Widget.Kind.Choice, name);
        row->description = *description;
        row->choices.resize(values->count);
        Buffer.MemoryCopy(values->data.data, row->choices.data.data, values->count * sizeof(String), values->count * sizeof(String));
        return row;
    }
}
