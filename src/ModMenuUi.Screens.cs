using MioGame;

namespace MioModdingApi;

// Row helpers, showing a Mods screen on the host page and building the Mods tab.
internal static partial class ModMenuUi
{
    // The settings window's first page of its PageCount pages.
    private static unsafe Ui_settings.Page* Pages(Ui_settings* self) => (Ui_settings.Page*)&self->pages;

    private static unsafe void SetVisible(Ui_settings.Widget* rows, uint count, bool visible)
    {
        for (uint i = 0; i < count; i++)
            MioGame.GlobalFunctions.game.common.toggle_node(rows[i].node.n, visible);
    }

    // Links each row to the rows above and below it, so moving up and down walks exactly these rows.
    private static unsafe void LinkRows(Ui_settings.Widget* rows, uint count)
    {
        for (uint i = 0; i < count; i++)
        {
            rows[i].node.d->up = i > 0 ? rows[i - 1].node : default;
            rows[i].node.d->down = i + 1 < count ? rows[i + 1].node : default;
        }
    }

    // Shows the divider line under every row but the last.
    private static unsafe void FixDividers(Ui_settings.Widget* rows, uint count)
    {
        for (uint i = 0; i < count; i++)
            for (Node2* child = rows[i].node.n->first_child; child is not null; child = child->next_sibling)
                if (child->name_hash == LineNameHash)
                    MioGame.GlobalFunctions.game.common.toggle_node(child, i + 1 < count);
    }

    private static unsafe void ClearHover(Ui_settings.Widget* rows, uint count)
    {
        for (uint i = 0; i < count; i++)
            ClearHover(rows[i].node);
    }

    // The values of the first vanilla row, on any page, that offers exactly No and Yes.
    private static unsafe Array_String* FindYesNoValues(Ui_settings* self)
    {
        MioGame.String* no = StringAllocator.GetMioString("UI_MENU_SETTINGS_BOOL_NO");
        MioGame.String* yes = StringAllocator.GetMioString("UI_MENU_SETTINGS_BOOL_YES");
        for (int p = 0; p < PageCount; p++)
        {
            Ui_settings.Widget* rows = Rows(Pages(self)[p].widget_list);
            for (uint i = 0; i < Pages(self)[p].widget_list.count; i++)
            {
                MioGame.String* values = (MioGame.String*)rows[i].choices.data.data;
                if (rows[i].choices.count == 2 && values[0].Equals(no) && values[1].Equals(yes))
                    return &rows[i].choices;
            }
        }
        return null;
    }

    private static unsafe int HoveredIndex(Array_Ui_settings__Widget list)
    {
        Ui_settings.Widget* rows = Rows(list);
        for (int i = 0; i < list.count; i++)
            if ((rows[i].node.d->rt_flags & Ui_interactive_node.Rt_flags.Is_interactive) != 0)
                return i;
        return -1;
    }

    // Points the host page's widget list at a Mods screen and focuses one of its rows.
    private static unsafe void Show(Ui_settings* self, Menu menu, Screen screen, int page, int focus)
    {
        Ui_settings.Page* host = Host(self);
        if (menu.Screen == Screen.Closed)
        {
            menu.VanillaHeader = host->widget_list;
            if (menu.Lingering is { } lingering)
                SetVisible(Rows(menu.VanillaHeader) + lingering.Start, lingering.Count, false);
            menu.Lingering = null;
            // RestoreVanilla shows these again.
            for (uint i = 0; i < menu.VanillaCount; i++)
                HideIfShown(Rows(menu.VanillaHeader)[i].node.n, menu);
        }
        else
            SetVisible(Rows(host->widget_list), host->widget_list.count, false);

        host->widget_list = Header(menu, screen == Screen.ModList ? menu.ModList : menu.ModPages[page]);
        SetVisible(Rows(host->widget_list), host->widget_list.count, true);
        menu.Screen = screen;
        menu.OpenPage = screen == Screen.ModList ? -1 : page;
        if (screen == Screen.ModPage)
            SyncRows(Rows(host->widget_list), menu.PageRows[page]);
        FitAboveDescription(host, menu, screen, page);
        Refocus(self, menu, focus);
        if (screen == Screen.ModList)
            SetDescription(host, menu.Pages[focus].Description);
    }

    // Adds a Mods tab after the vanilla tabs recorded while the window loaded, then takes the Mods
    // row off the Game page.
    private static unsafe void BuildTab(Ui_settings* self, Menu menu)
    {
        int game = instantiated.FindIndex(t => Holds((Node2*)t.Out, (Node2*)gameTabLabel));
        if (game < 0)
            return;
        Prefab_ref prefab = instantiated[game].Prefab;
        uint hash = prefab.hash;
        var tabs = instantiated.Where(t => t.Prefab.hash == hash).ToList();
        Node2* last = (Node2*)tabs[^1].Out;
        Node2* before = tabs.Count > 1 ? (Node2*)tabs[^2].Out : last;
        World* world = (World*)tabs[^1].World;

        Node2* tab = world->instantiate_tree(&prefab, last->parent, null);
        Vec_float_3 at = last->_transform.translation, previous = before->_transform.translation;
        SetTranslation(world, tab, new Vec_float_3
        {
            x = 2 * at.x - previous.x,
            y = 2 * at.y - previous.y,
            z = 2 * at.z - previous.z,
        });
        MioGame.GlobalFunctions.game.ui.set_text(SamePlace((Node2*)instantiated[game].Out, (Node2*)gameTabLabel, tab),
                                                 *StringAllocator.GetMioString(ModsTabKey));
        menu.Tab = new TNode_Ui_interactive_node { n = tab, d = tab->interactive };
        TNode_Ui_interactive_node lastTab = new() { n = last, d = last->interactive };
        menu.Tab.d->left = lastTab;
        lastTab.d->right = menu.Tab;

        Ui_settings.Page* gamePage = &Pages(self)[GamePage];
        gamePage->widget_list.count--;
        MioGame.GlobalFunctions.game.common.toggle_node(menu.ModsRow.n, false);
        LinkRows(Rows(gamePage->widget_list), gamePage->widget_list.count);
        FixDividers(Rows(gamePage->widget_list), gamePage->widget_list.count);
    }

    private static unsafe bool Holds(Node2* tree, Node2* node)
    {
        for (; node is not null; node = node->parent)
            if (node == tree)
                return true;
        return false;
    }

    // The node of copy that stands where node stands in tree.
    private static unsafe Node2* SamePlace(Node2* tree, Node2* node, Node2* copy)
    {
        if (node == tree)
            return copy;
        Node2* child = SamePlace(tree, node->parent, copy)->first_child;
        for (Node2* sibling = node->parent->first_child; sibling != node; sibling = sibling->next_sibling)
            child = child->next_sibling;
        return child;
    }

    private readonly partial struct BindingGuard
    {
        // Records every binding the rows point at but the rebound one, for Dispose to write back.
        private unsafe void Save(Array_Ui_settings__Widget list, Input_state.Binding* rebound)
        {
            Ui_settings.Widget* rows = Rows(list);
            for (uint i = 0; i < list.count; i++)
                if (rows[i].p_key_binding is not null && rows[i].p_key_binding != rebound)
                    saved.Add(((nint)rows[i].p_key_binding, *rows[i].p_key_binding));
        }
    }
}
