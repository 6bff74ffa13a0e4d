/*
 * Adds an equipment panel beside the inventory screen, built from clones of the native inventory
 * slot prefab, with slots for ammo, armour, two weapon sets, trinkets, utilities and three quick
 * slots. Each slot is one Slot record, and its fields decide its kind: weapon set, ammo, quick, or
 * equipment of one item type. Tick runs with the current player, shows or hides the panel and
 * throttles refreshes. RefreshAssignments works out which inventory item each slot shows, and
 * RefreshVisuals redraws only the values that changed. Clicks, right-clicks, drops from the native
 * grid and drags between slots all end in AssignSlot or an unequip. One picker overlay at a time
 * serves both item choice and key binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RPGEquipment
{
    /// <summary>
    /// Owns the panel's root GameObject and all its children; Dispose destroys the root and any
    /// floating drag icon.
    /// </summary>
    internal sealed class EquipmentPanel : IDisposable
    {
        internal InventoryGui Gui { get; private set; }
        private Plugin plugin;
        private RectTransform root;
        private RectTransform picker;
        private TMP_FontAsset font;
        /// <summary>
        /// Copied from the first UITooltip in the inventory GUI that has a prefab; if none has one,
        /// tooltips made by AddTooltip stay disabled.
        /// </summary>
        private GameObject tooltipPrefab;
        /// <summary>
        /// A slot's position in this list is its index everywhere else (PanelSlotInput.Slot,
        /// ContextSlot, HoverSlot, dragSlot), so slots are only appended, during construction.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// One label per weapon set, indexes 0 and 1, rewritten on every RefreshVisuals.
        /// </summary>
        private readonly TMP_Text[] setLabels = new TMP_Text[2];
        /// <summary>
        /// Indexed by quick slot number 0 to 2; RefreshAssignments and RefreshVisuals expect all
        /// three to have been filled by AddSlot.
        /// </summary>
        private readonly Slot[] quickSlots = new Slot[3];
        private static readonly Color Gold = new Color(.85f, .7f, .4f);
        private static readonly Color Muted = new Color(.85f, .8f, .68f);
        /// <summary>
        /// Source whose sprite look is copied onto the root; when it stays null the root keeps its
        /// flat brown colour.
        /// </summary>
        private Image backgroundStyle;
        private InventoryElement nativeSlot;
        /// <summary>
        /// Measured from the native grid: cellPitch is the distance between slot origins and is
        /// used for every column and row step in the layout.
        /// </summary>
        private Vector2 cellSize; private Vector3 nativeScale; private float cellPitch, panelWidth;
        /// <summary>
        /// dragSlot is -1 when no panel slot is being dragged. Click handling ignores every frame
        /// up to suppressClickFrame, so the button click that arrives with a drop is not handled a
        /// second time.
        /// </summary>
        private ItemDrop.ItemData dragItem; private int dragSlot = -1, suppressClickFrame = -1;
        private Image dragIcon;
        private TMP_Text stats, heading;
        private Player player;
        /// <summary>
        /// Unscaled-time deadlines; setting either to 0 makes the next Tick or RefreshVisuals do
        /// its work at once.
        /// </summary>
        private float nextUpdate, nextStats;
        /// <summary>
        /// Starting values of -1 never match real values, so the first refresh always applies the
        /// row count and key labels.
        /// </summary>
        private int lastScreenWidth, lastScreenHeight, lastRows = -1, lastKeys = -1;
        private Vector2 lastPosition;
        /// <summary>
        /// Slot whose item picker is open; null while the key picker is shown or no picker is open.
        /// </summary>
        private Slot selecting;
        /// <summary>
        /// bindingSlot is the quick slot being given a key, or -1.
        /// </summary>
        private int page, bindingSlot = -1;
        private string bindingMessage = "Choose a key with the mouse.";
        /// <summary>
        /// Modifier toggles for the key picker; OpenKeys clears them each time it opens.
        /// </summary>
        private int keyPage; private bool ctrl, alt, shift;
        /// <summary>
        /// Per-slot state. Set &gt;= 0 marks a weapon slot, Ammo the ammo slot, Quick &gt;= 0 a
        /// quick slot, and anything else is equipment of Type. Ghost marks an off-hand locked by
        /// its set's primary weapon.
        /// </summary>
        private sealed class Slot
        {
            internal ItemDrop.ItemData.ItemType Type;
            /// <summary>
            /// Index is the slot's number within its group, such as Trinket 2 having Index 1; Quick
            /// and Set are -1 when the slot is not of that kind.
            /// </summary>
            internal int Index, Quick = -1, Set = -1;
            internal bool Offhand, Ammo, Ghost;
            internal string Label;
            internal Image Icon;
            internal TMP_Text Text, KeyText;
            internal InventoryElement Element;
            internal UITooltip Tooltip;
            /// <summary>
            /// Item is what the slot should show now; DrawnItem is what the UI last drew, and the
            /// two are compared by reference to spot a change.
            /// </summary>
            internal ItemDrop.ItemData Item, DrawnItem;
            internal bool Equipped, Hovered;
            /// <summary>
            /// Unscaled time at which a hovered slot's tooltip is rebuilt next; 0 forces a rebuild
            /// on the next visual refresh.
            /// </summary>
            internal float TooltipDue;
            /// <summary>
            /// Cached drawn values; -1 means nothing has been drawn yet, so the next comparison
            /// always writes the UI.
            /// </summary>
            internal int Stack = -1, Quality = -1, Variant = -1;
            internal float Durability = -1;
            internal string Key = "";
        }

        /// <summary>
        /// Builds the whole layout once; the native slot prefab and its sizes are required, and
        /// missing ones throw before any UI is created.
        /// </summary>
        internal EquipmentPanel(InventoryGui gui, Plugin config)
        {
            Gui = gui; plugin = config; font = gui.m_playerName.font;
            // Searches inactive children too, so a tooltip prefab is found even when those parts
            // of the GUI are hidden.
            var tips = gui.GetComponentsInChildren<UITooltip>(true);
            var existing = tips.FirstOrDefault(t => t.m_tooltipPrefab != null);
            if (existing != null) tooltipPrefab = existing.m_tooltipPrefab;
            var images = gui.m_player.GetComponentsInChildren<Image>(true);
            // Background lookup falls back in order: the player panel's own image, then a child
            // whose name contains "bkg" or "background", then any sliced sprite.
            backgroundStyle = gui.m_player.GetComponent<Image>();
            if (backgroundStyle == null || backgroundStyle.sprite == null)
                backgroundStyle = images.FirstOrDefault(i => i.sprite != null && (i.name.ToLowerInvariant().Contains("bkg") || i.name.ToLowerInvariant().Contains("background")));
            if (backgroundStyle == null) backgroundStyle = images.FirstOrDefault(i => i.sprite != null && i.type == Image.Type.Sliced);
            nativeSlot = gui.m_playerGrid.m_elementPrefab.GetComponent<InventoryElement>();
            if (nativeSlot == null) throw new InvalidOperationException("Native inventory slot prefab unavailable.");
            cellSize = nativeSlot.transform.GetComponent<RectTransform>().rect.size;
            cellPitch = gui.m_playerGrid.m_elementSpace;
            // Every position below is derived from these measurements, so a zero or negative value
            // would collapse the layout.
            if (cellSize.x <= 0 || cellSize.y <= 0 || cellPitch <= 0) throw new InvalidOperationException("Native slot dimensions unavailable.");
            // Wide enough for three columns plus margins, but never under 300; for example, a
            // pitch of 70 and a cell width of 64 give 24 + 140 + 64 = 228, so 300 is used.
            panelWidth = Math.Max(300f, 24f + cellPitch * 2 + cellSize.x);
            Vector3 parentScale = gui.m_player.transform.parent.lossyScale, gridScale = gui.m_playerGrid.m_gridRoot.lossyScale;
            // The ratio of grid scale to parent scale makes cloned slots under this parent draw at
            // the grid's size; for example, grid 0.8 over parent 1.0 gives 0.8.
            nativeScale = new Vector3(gridScale.x / parentScale.x, gridScale.y / parentScale.y, 1);
            Plugin.Log("Panel native slots: size=" + cellSize + "; pitch=" + cellPitch + "; background=" + (backgroundStyle == null ? "brown fallback" : backgroundStyle.name));
            // The height of 600 is provisional; sizeDelta is reset once the rows below have been
            // laid out.
            root = Box(gui.m_player.transform.parent, "RPG Equipment", config.PanelX.Value, config.PanelY.Value, panelWidth, 600, new Color(.26f, .17f, .1f, .98f));
            Style(root.GetComponent<Image>(), backgroundStyle);
            root.localScale = nativeScale;
            var titleBar = Box(root, "titlebar", 8, 6, panelWidth - 16, 28, new Color(0, 0, 0, 0));
            heading = Text(titleBar, "Equipment", 6, 1, 150, 25, 20, Gold);
            stats = Text(titleBar, "", panelWidth - 146, 5, 122, 20, 12, Muted);
            // The title bar is the drag handle, and PanelDrag is given the root and the plugin.
            var handle = titleBar.gameObject.AddComponent<PanelDrag>();
            handle.Target = root; handle.Plugin = plugin;
            for (int set = 0; set < 2; ++set)
            {
                // The lambda captures active, a per-iteration copy, because the for-loop variable
                // is shared and would read 2 once the loop ends. With a width of 300, set 1's
                // button starts at 12 + 138 = 150.
                int active = set; var use = Button(root, "", 12 + set * (panelWidth - 24) / 2, 38, (panelWidth - 28) / 2, 28, () => { if (player != null) { WeaponSets.Switch(player, active, false); RefreshNow(); } });
                setLabels[set] = Text(use.transform, "Equip set " + (set + 1), 4, 3, (panelWidth - 36) / 2, 23, 12, Gold);
            }
            // grid is the y of the first slot row, below the set buttons at 38 to 66; each row
            // adds 27 below the cell for its 16-high label.
            float grid = 77, row = cellSize.y + 27;
            AddSlot("Selected ammo", ItemDrop.ItemData.ItemType.Ammo, 0, 12, grid);
            // The ammo flag is set on the last list entry, which is the slot AddSlot just
            // appended.
            slots[slots.Count - 1].Ammo = true;
            AddSlot("Head", ItemDrop.ItemData.ItemType.Helmet, 0, 12 + cellPitch, grid);
            AddSlot("Cape", ItemDrop.ItemData.ItemType.Shoulder, 0, 12 + cellPitch * 2, grid);
            // The three columns are primary weapon, armour and off-hand, with set 1 on the second
            // row and set 2 on the third.
            AddWeaponSlot("Set 1 primary", 0, false, 12, grid + row);
            AddSlot("Chest", ItemDrop.ItemData.ItemType.Chest, 0, 12 + cellPitch, grid + row);
            AddWeaponSlot("Set 1 off-hand", 0, true, 12 + cellPitch * 2, grid + row);
            AddWeaponSlot("Set 2 primary", 1, false, 12, grid + row * 2);
            AddSlot("Legs", ItemDrop.ItemData.ItemType.Legs, 0, 12 + cellPitch, grid + row * 2);
            AddWeaponSlot("Set 2 off-hand", 1, true, 12 + cellPitch * 2, grid + row * 2);
            float trinkets = grid + row * 3; Text(root, "Trinkets / Totems", 12, trinkets, panelWidth - 24, 18, 13, Gold);
            // Three slots per row: for example, trinket i = 4 lands in column 1 of row 1.
            for (int i = 0; i < plugin.TrinketSlots.Value; ++i) AddSlot("Trinket " + (i + 1), ItemDrop.ItemData.ItemType.Trinket, i, 12 + i % 3 * cellPitch, trinkets + 22 + i / 3 * cellPitch);
            // The utilities heading sits below however many trinket rows exist; 4 trinket slots
            // give Ceiling(4/3) = 2 rows, and 0 slots give no rows.
            float util = trinkets + 22 + (float)Math.Ceiling(plugin.TrinketSlots.Value / 3f) * cellPitch + 5; Text(root, "Utilities", 12, util, panelWidth - 24, 18, 13, Gold);
            for (int i = 0; i < plugin.UtilitySlots.Value; ++i) AddSlot("Utility " + (i + 1), ItemDrop.ItemData.ItemType.Utility, i, 12 + i % 3 * cellPitch, util + 22 + i / 3 * cellPitch);
            float quick = util + 22 + (float)Math.Ceiling(plugin.UtilitySlots.Value / 3f) * cellPitch + 7;
            // Final height covers the quick row and footer; NewPicker later sizes the picker from
            // this value.
            root.sizeDelta = new Vector2(panelWidth, quick + 22 + cellSize.y + 28);
            Text(root, "Quick slots", 15, quick, 130, 18, 13, Gold);
            Text(root, "Right-click: set key", 135, quick + 2, panelWidth - 147, 16, 10, Muted);
            // Quick slots have type None and pass their number as quick, which also gives them a
            // key label and no caption.
            for (int i = 0; i < 3; ++i) AddSlot("Quick " + (i + 1), ItemDrop.ItemData.ItemType.None, i, 12 + i * cellPitch, quick + 22, i);
            Text(root, "Sets: click to equip / right-click to assign", 12, quick + 24 + cellSize.y, panelWidth - 24, 18, 10, Muted);
            // Hidden until Tick finds the inventory open and the panel enabled.
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Anchors and pivot are top-left, so callers pass y as a downward distance and it is
        /// negated here.
        /// </summary>
        private RectTransform Box(Transform parent, string name, float x, float y, float w, float h, Color colour)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rt = (RectTransform)go.transform; rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1); rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h);
            go.GetComponent<Image>().color = colour; return rt;
        }
        private TMP_Text Text(Transform parent, string value, float x, float y, float w, float h, int size, Color colour)
        {
            // The label stays inactive while font, text and size are set, and is activated at the
            // end.
            var go = new GameObject("Label", typeof(RectTransform)); go.SetActive(false); var rt = (RectTransform)go.transform; rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1); rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h);
            // Labels do not take raycasts, so they never block clicks on the slots and buttons
            // beneath them.
            var text = go.AddComponent<TextMeshProUGUI>(); text.font = font; text.text = value; text.fontSize = size; text.color = colour; text.raycastTarget = false;
            text.overflowMode = TextOverflowModes.Ellipsis; go.SetActive(true); return text;
        }
        /// <summary>
        /// Copies the look of source onto image; does nothing when source has no sprite, leaving
        /// the flat colour.
        /// </summary>
        private static void Style(Image image, Image source)
        {
            if (source == null || source.sprite == null) return;
            image.sprite = source.sprite; image.type = source.type; image.color = source.color; image.material = source.material; image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        }
        private Button Button(Transform parent, string label, float x, float y, float w, float h, Action action)
        {
            // The image is white so the button's colour block alone sets its tint.
            var rt = Box(parent, label, x, y, w, h, Color.white); var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = rt.GetComponent<Image>(); button.onClick.AddListener(() => action());
            var colours = button.colors; colours.normalColor = new Color(.22f, .16f, .11f, 1); colours.highlightedColor = new Color(.36f, .27f, .17f, 1);
            colours.pressedColor = new Color(.13f, .09f, .06f, 1); colours.selectedColor = colours.highlightedColor; colours.disabledColor = new Color(.12f, .1f, .08f, 1); colours.colorMultiplier = 1; colours.fadeDuration = .08f; button.colors = colours;
            // Navigation is switched off so keyboard or gamepad navigation never selects these
            // buttons.
            var navigation = button.navigation; navigation.mode = Navigation.Mode.None; button.navigation = navigation;
            if (label.Length > 0) { var text = Text(rt, label, 4, 3, w - 8, h - 6, 13, Color.white); text.alignment = TextAlignmentOptions.Center; }
            return button;
        }

        /// <summary>
        /// Clones the native slot under an inactive holder, so it stays inactive while its handlers
        /// are stripped and its fields set; moving it under root at the end activates it, and the
        /// holder is destroyed.
        /// </summary>
        private void AddSlot(string name, ItemDrop.ItemData.ItemType type, int index, float x, float y, int quick = -1)
        {
            var data = new Slot { Label = name, Type = type, Index = index, Quick = quick };
            var holder = new GameObject("Slot holder", typeof(RectTransform)); holder.SetActive(false); holder.transform.SetParent(root, false);
            var go = Object.Instantiate(nativeSlot.gameObject, holder.transform); var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1); rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = cellSize; rt.localScale = Vector3.one;
            // The clone's native input and drag handlers are removed; a PanelSlotInput, given this
            // panel and the slot index, is added below.
            foreach (var input in go.GetComponentsInChildren<UIInputHandler>(true)) Object.DestroyImmediate(input);
            foreach (var drag in go.GetComponentsInChildren<UIDragHandler>(true)) Object.DestroyImmediate(drag);
            var element = data.Element = go.GetComponent<InventoryElement>(); element.Initialize(index, 0);
            // A new click event replaces the one copied from the prefab, so only Click(data) runs.
            var button = element.m_button; button.onClick = new Button.ButtonClickedEvent(); button.onClick.AddListener(() => Click(data));
            var navigation = button.navigation; navigation.mode = Navigation.Mode.None; button.navigation = navigation;
            // Only the button's target graphic receives raycasts, so each slot has a single hit
            // area.
            foreach (var graphic in go.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            button.targetGraphic.raycastTarget = true;
            data.Icon = element.m_icon; data.Icon.enabled = false;
            // Native indicators start off; RefreshVisuals turns them on according to the item
            // shown.
            element.m_equiped.enabled = element.m_queued.enabled = element.m_noteleport.enabled = element.m_food.enabled = false;
            element.m_amount.enabled = element.m_quality.enabled = false; element.m_selected.SetActive(false); element.m_durability.gameObject.SetActive(false);
            // The prefab's "binding" child is reused for the key label, enabled only on quick
            // slots.
            var keyText = go.transform.Find("binding"); if (keyText != null) { data.KeyText = keyText.GetComponent<TMP_Text>(); if (data.KeyText != null) { data.KeyText.enabled = quick >= 0; data.KeyText.text = ""; data.KeyText.raycastTarget = false; } }
            if (data.KeyText != null && quick >= 0) { data.KeyText.enableAutoSizing = true; data.KeyText.fontSizeMin = 8; data.KeyText.fontSizeMax = 18; }
            // Captions go under weapon, ammo and armour slots only; trinkets and utilities rely on
            // their section headings.
            if (quick < 0 && type != ItemDrop.ItemData.ItemType.Utility && type != ItemDrop.ItemData.ItemType.Trinket)
            { data.Text = Text(root, name, x, y + cellSize.y + 1, cellSize.x, 16, 10, Muted); data.Text.alignment = TextAlignmentOptions.Center; }
            data.Tooltip = element.m_tooltip; data.Tooltip.m_text = name;
            var slotInput = button.gameObject.AddComponent<PanelSlotInput>();
            slotInput.Panel = this;
            // slots.Count before the Add below equals the index this slot is given.
            slotInput.Slot = slots.Count;
            if (quick >= 0) quickSlots[quick] = data;
            rt.SetParent(root, false); rt.anchoredPosition = new Vector2(x, -y); Object.Destroy(holder); slots.Add(data);
        }
        /// <summary>
        /// Depends on AddSlot having appended the slot last.
        /// </summary>
        private void AddWeaponSlot(string name, int set, bool offhand, float x, float y)
        { AddSlot(name, ItemDrop.ItemData.ItemType.None, 0, x, y); var slot = slots[slots.Count - 1]; slot.Set = set; slot.Offhand = offhand; }
        /// <summary>
        /// The tooltip is disabled when no native tooltip prefab was found.
        /// </summary>
        private UITooltip AddTooltip(GameObject target)
        { var tip = target.AddComponent<UITooltip>(); tip.m_tooltipPrefab = tooltipPrefab; tip.enabled = tooltipPrefab != null; return tip; }
        /// <summary>
        /// Left-click. Checks run in order: a living player, no suppressed frame or slot drag,
        /// fresh assignments, a native drag to drop, then behaviour by slot kind.
        /// </summary>
        private void Click(Slot slot)
        {
            if (player == null || player.IsDead()) return;
            // Clicks in the frame of a drop and the frame after are ignored, because
            // suppressClickFrame is set to frameCount + 1.
            if (Time.frameCount <= suppressClickFrame || dragSlot >= 0) return;
            RefreshAssignments();
            // Clicking while carrying an item from the native grid counts as dropping it on this
            // slot.
            if (NativeDrag.Item(Gui) != null) { AcceptInventoryDrag(slots.IndexOf(slot)); return; }
            if (slot.Set >= 0)
            {
                if (slot.Ghost) { Plugin.Message("Both hands are occupied by this set's primary weapon."); return; }
                // An empty weapon slot opens the picker and a filled one switches to that set;
                // RefreshNow runs in both cases.
                if (slot.Item == null) OpenPicker(slot); else WeaponSets.Switch(player, slot.Set, false); RefreshNow(); return;
            }
            if (slot.Quick >= 0 && slot.Item != null) { Plugin.UseQuick(player, slot.Quick); RefreshNow(); return; }
            if (slot.Item == null) { OpenPicker(slot); return; }
            // A remembered item no longer in the backpack is not unequipped.
            if (!player.GetInventory().ContainsItem(slot.Item)) return;
            EquipmentActions.Unequip(player, slot.Item); RefreshNow();
        }
        /// <summary>
        /// Right-click: a locked off-hand refuses, a quick slot opens key binding, and any other
        /// slot opens the item picker.
        /// </summary>
        internal void ContextSlot(int index)
        {
            if (player == null || player.IsDead()) return;
            RefreshAssignments(); var slot = slots[index];
            if (slot.Ghost) { Plugin.Message("Replace the primary weapon to unlock this off-hand slot."); return; }
            if (slot.Quick >= 0) { OpenKeys(slot.Quick); return; }
            OpenPicker(slot);
        }
        private void OpenPicker(Slot slot) { if (player == null || player.IsDead()) return; bindingSlot = -1; selecting = slot; page = 0; DrawPicker(); }
        /// <summary>
        /// Rebuilds the picker from scratch on every page change. The filter depends on the slot:
        /// quick slots accept any item, weapon slots ask WeaponSets.Accepts, the ammo slot checks
        /// the type with WeaponSetRules.Ammo, and others need the same type and an unequipped item.
        /// Results are sorted by localised name.
        /// </summary>
        private void DrawPicker()
        {
            NewPicker();
            Text(picker, selecting.Label, 10, 8, 205, 24, 18, Gold);
            Button(picker, "Close", 229, 8, 60, 26, ClosePicker);
            var all = player.GetInventory().GetAllItems().Where(i => selecting.Quick >= 0 || (selecting.Set >= 0 ? WeaponSets.Accepts(player, selecting.Set, selecting.Offhand, i) : selecting.Ammo ? WeaponSetRules.Ammo((int)i.m_shared.m_itemType) : i.m_shared.m_itemType == selecting.Type && !i.m_equipped)).OrderBy(i => Localization.instance.Localize(i.m_shared.m_name)).ToArray();
            // There is at least one page even with no items, and the page is clamped so the arrow
            // buttons cannot leave the range; 12 items give 3 pages, and page 5 becomes page 2.
            int pages = Math.Max(1, (int)Math.Ceiling(all.Length / 5.0)); page = Math.Max(0, Math.Min(page, pages - 1));
            int row = 0; foreach (var item in all.Skip(page * 5).Take(5))
            {
                string text = Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "");
                // The item is checked again on click because the backpack can change while the
                // picker is open; if AssignSlot fails, the picker stays open.
                var button = Button(picker, "", 10, 44 + row * 43, 280, 40, () => { if (!player.GetInventory().ContainsItem(item)) { ClosePicker(); return; } if (!AssignSlot(selecting, item)) return; ClosePicker(); RefreshNow(); });
                var iconBox = Box(button.transform, "icon", 2, 2, 36, 36, Color.white); var icon = iconBox.GetComponent<Image>();
                icon.sprite = item.GetIcon(); icon.preserveAspect = true; icon.raycastTarget = false;
                Text(button.transform, text, 44, 6, 230, 30, 13, Color.white); AddTooltip(button.gameObject).m_text = item.GetTooltip(item.m_quality); row++;
            }
            if (all.Length == 0) Text(picker, "No matching items in your backpack.", 12, 55, 304, 45, 14, Muted);
            Button(picker, "<", 10, 268, 36, 26, () => { page--; DrawPicker(); });
            Text(picker, (page + 1) + " / " + pages, 57, 270, 68, 22, 13, Muted);
            Button(picker, ">", 127, 268, 36, 26, () => { page++; DrawPicker(); });
            // No slot has both Set and Quick set, so at most one of the two Clear buttons is
            // created at this position.
            if (selecting.Set >= 0) Button(picker, "Clear", 217, 268, 73, 26, () => { WeaponSets.Assign(player, selecting.Set, selecting.Offhand, null); ClosePicker(); RefreshNow(); });
            if (selecting.Quick >= 0) Button(picker, "Clear", 217, 268, 73, 26, () => { Plugin.AssignQuick(player, selecting.Quick, null); ClosePicker(); });
        }
        /// <summary>
        /// Replaces any open picker with an empty overlay covering the panel below the title bar,
        /// and cancels a slot drag in progress.
        /// </summary>
        private void NewPicker()
        {
            // Destroy takes effect at the end of the frame, so the old picker is hidden first to
            // keep it from showing alongside the new one.
            if (picker != null) { picker.gameObject.SetActive(false); Object.Destroy(picker.gameObject); } CancelSlotDrag();
            picker = Box(root, "Choose", 0, 35, panelWidth, root.sizeDelta.y - 41, new Color(.1f, .075f, .055f, 1)); Box(picker, "accent", 0, 0, panelWidth, 2, Gold);
        }
        /// <summary>
        /// Opening key binding clears the item picker's selection and resets the modifiers and
        /// message.
        /// </summary>
        internal void OpenKeys(int slot) { bindingSlot = slot; selecting = null; keyPage = 0; ctrl = alt = shift = false; bindingMessage = "Choose a key with the mouse."; DrawKeys(); }
        private void DrawKeys()
        {
            NewPicker();
            Text(picker, "Quick " + (bindingSlot + 1) + " key", 10, 8, 208, 25, 18, Gold);
            Button(picker, "Close", 229, 8, 60, 26, ClosePicker);
            Button(picker, (ctrl ? "+ " : "") + "Ctrl", 10, 41, 88, 26, () => { ctrl = !ctrl; DrawKeys(); });
            Button(picker, (alt ? "+ " : "") + "Alt", 106, 41, 88, 26, () => { alt = !alt; DrawKeys(); });
            Button(picker, (shift ? "+ " : "") + "Shift", 202, 41, 88, 26, () => { shift = !shift; DrawKeys(); });
            // Sixteen keys per page in a 4 x 4 grid; with 42 choices that is 3 pages.
            int pages = (int)Math.Ceiling(KeyBindings.Choices.Length / 16.0); keyPage = Math.Max(0, Math.Min(keyPage, pages - 1));
            // Labels drop "Alpha", so Alpha1 shows as "1"; key i = 5 sits at x 82, y 109. SetKey
            // returns null on success; otherwise its message is shown in a redraw. Modifiers are
            // recorded as the left-hand keys, and nextUpdate = 0 makes the next Tick refresh the
            // key labels.
            int i = 0; foreach (var key in KeyBindings.Choices.Skip(keyPage * 16).Take(16)) { var b = Button(picker, key.ToString().Replace("Alpha", ""), 10 + i % 4 * 72, 77 + i / 4 * 32, 64, 27, () => { var modifiers = new List<KeyCode>(); if (ctrl) modifiers.Add(KeyCode.LeftControl); if (alt) modifiers.Add(KeyCode.LeftAlt); if (shift) modifiers.Add(KeyCode.LeftShift); string result = plugin.SetKey(bindingSlot, key, modifiers.ToArray()); if (result == null) { ClosePicker(); nextUpdate = 0; } else { bindingMessage = result; DrawKeys(); } }); AddTooltip(b.gameObject).m_text = key.ToString(); i++; }
            Text(picker, bindingMessage, 10, 208, 280, 39, 12, Muted);
            Button(picker, "<", 10, 250, 35, 26, () => { keyPage--; DrawKeys(); }); Text(picker, (keyPage + 1) + "/" + pages, 54, 253, 50, 22, 13, Muted); Button(picker, ">", 106, 250, 35, 26, () => { keyPage++; DrawKeys(); });
            // Unbinding stores KeyCode.None with no modifiers; the returned message is not used.
            Button(picker, "Unbind", 202, 250, 88, 26, () => { plugin.SetKey(bindingSlot, KeyCode.None, new KeyCode[0]); ClosePicker(); nextUpdate = 0; });
            Text(picker, "Other mods may also use these keys.", 10, 285, 280, 18, 10, Muted);
        }
        /// <summary>
        /// Also clears selecting and bindingSlot, so a closed picker leaves no pending slot.
        /// </summary>
        private void ClosePicker() { if (picker != null) { picker.gameObject.SetActive(false); Object.Destroy(picker.gameObject); } selecting = null; picker = null; bindingSlot = -1; }

        /// <summary>
        /// Handles a drop from the native grid. It is refused while a picker is open or a slot drag
        /// is running, and the item must come from the player's own backpack. On success the native
        /// drag is cleared and clicks are suppressed for this frame and the next.
        /// </summary>
        internal bool AcceptInventoryDrag(int slot)
        {
            if (player == null || player.IsDead() || picker != null || dragSlot >= 0) return false;
            var dragged = NativeDrag.Item(Gui);
            if (dragged == null) return false;
            if (!ReferenceEquals(NativeDrag.Inventory(Gui), player.GetInventory()) || !player.GetInventory().ContainsItem(dragged))
            { Plugin.Message("Move the item into your backpack before assigning it."); return false; }
            RefreshAssignments();
            if (!AssignSlot(slots[slot], dragged)) return false;
            NativeDrag.Clear(Gui); suppressClickFrame = Time.frameCount + 1; RefreshNow(); return true;
        }
        /// <summary>
        /// Sends the assignment to the store for the slot's kind. For equipment, Equip gets the
        /// item the slot held and the slot's type; on success the item is cleared from every other
        /// non-quick slot, so it shows in one place.
        /// </summary>
        private bool AssignSlot(Slot slot, ItemDrop.ItemData item)
        {
            if (slot.Set >= 0)
            {
                if (slot.Ghost) { Plugin.Message("The off-hand is locked by this set's primary weapon."); return false; }
                return WeaponSets.Assign(player, slot.Set, slot.Offhand, item);
            }
            if (slot.Ammo) return WeaponSets.SelectAmmo(player, item);
            if (slot.Quick >= 0) { Plugin.AssignQuick(player, slot.Quick, item); return true; }
            if (!EquipmentActions.Equip(player, item, slot.Item, slot.Type)) return false;
            foreach (var other in slots) if (other.Quick < 0 && ReferenceEquals(other.Item, item)) other.Item = null;
            slot.Item = item; return true;
        }
        /// <summary>
        /// Starts dragging a filled, unlocked slot, unless a picker is open or a native drag is
        /// active. The icon goes on the root canvas so it draws above the panel.
        /// </summary>
        internal void BeginSlotDrag(int slot, PointerEventData data)
        {
            if (player == null || player.IsDead() || picker != null || NativeDrag.Item(Gui) != null) return;
            RefreshAssignments(); var item = slots[slot].Item;
            if (item == null || slots[slot].Ghost) return;
            CancelSlotDrag(); dragSlot = slot; dragItem = item;
            var canvas = root.GetComponentInParent<Canvas>().rootCanvas;
            var icon = Box(canvas.transform, "Equipment drag", 0, 0, cellSize.x, cellSize.y, Color.white);
            dragIcon = icon.GetComponent<Image>(); dragIcon.sprite = item.GetIcon(); dragIcon.raycastTarget = false; dragIcon.preserveAspect = true;
            // Matches the icon to the panel's on-screen scale; root 0.8 under canvas 0.5 gives a
            // local scale of 1.6.
            icon.localScale = new Vector3(root.lossyScale.x / canvas.transform.lossyScale.x, root.lossyScale.y / canvas.transform.lossyScale.y, 1f);
            MoveSlotDrag(data);
        }
        /// <summary>
        /// Converts the pointer's screen position to a canvas-local point, then back to world space
        /// for the icon.
        /// </summary>
        internal void MoveSlotDrag(PointerEventData data)
        {
            if (dragIcon == null) return;
            var canvas = dragIcon.GetComponentInParent<Canvas>();
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)canvas.transform, data.position, data.pressEventCamera, out var local))
                dragIcon.transform.position = canvas.transform.TransformPoint(local);
        }
        /// <summary>
        /// The drop counts only if the slot still holds the dragged item after a refresh. Dropping
        /// on the player's grid unassigns or unequips according to the slot's kind, dropping on a
        /// panel slot assigns the item there, and anywhere else does nothing. finally ends the drag
        /// even if a call throws.
        /// </summary>
        internal void EndSlotDrag(PointerEventData data)
        {
            if (dragSlot < 0) return;
            try
            {
                GameObject target = data.pointerCurrentRaycast.gameObject;
                if (player != null) RefreshAssignments();
                bool valid = player != null && !player.IsDead() && ReferenceEquals(slots[dragSlot].Item, dragItem);
                if (valid && target != null)
                {
                    var native = target.GetComponentInParent<InventoryGrid>();
                    if (native == Gui.m_playerGrid)
                    {
                        if (slots[dragSlot].Set >= 0) WeaponSets.Assign(player, slots[dragSlot].Set, slots[dragSlot].Offhand, null);
                        else if (slots[dragSlot].Quick >= 0) Plugin.AssignQuick(player, slots[dragSlot].Quick, null);
                        else EquipmentActions.Unequip(player, dragItem);
                    }
                    else
                    {
                        var input = target.GetComponentInParent<PanelSlotInput>();
                        // Checking Panel == this keeps a PanelSlotInput belonging to another panel
                        // from indexing this slots list.
                        if (input != null && input.Panel == this) AssignSlot(slots[input.Slot], dragItem);
                    }
                }
            }
            finally { CancelSlotDrag(); RefreshNow(); }
        }
        /// <summary>
        /// Clicks are suppressed only when a drag was actually running, so cancelling when idle
        /// leaves clicks working.
        /// </summary>
        internal void CancelSlotDrag() { if (dragSlot >= 0) suppressClickFrame = Time.frameCount + 1; dragSlot = -1; dragItem = null; if (dragIcon != null) { Object.Destroy(dragIcon.gameObject); dragIcon = null; } }

        /// <summary>
        /// When the player changes, cached items, hover state, picker and drag are cleared and a
        /// full refresh is forced.
        /// </summary>
        internal void Tick(Player current)
        {
            if (!ReferenceEquals(player, current))
            {
                foreach (var slot in slots) { slot.Item = null; slot.Hovered = false; }
                ClosePicker(); CancelSlotDrag(); lastRows = -1; nextUpdate = 0;
            }
            player = current;
            bool visible = player != null && !player.IsDead() && InventoryGui.IsVisible() && plugin.ShowPanel.Value;
            if (root == null) return;
            // A visibility change forces fresh stats, rows and layout, and hiding also closes the
            // picker and ends any drag.
            if (root.gameObject.activeSelf != visible) { root.gameObject.SetActive(visible); nextUpdate = nextStats = 0; lastRows = -1; if (!visible) { ClosePicker(); CancelSlotDrag(); } }
            if (!visible || Time.unscaledTime < nextUpdate) return;
            // Assignments and visuals refresh at most every 0.1 seconds of unscaled time.
            nextUpdate = Time.unscaledTime + .1f;
            RefreshAssignments(); RefreshVisuals();
            var gridScale = Gui.m_playerGrid.m_gridRoot.lossyScale; var parentScale = root.parent.lossyScale;
            // Shrinks the panel to fit the screen with a 30-pixel margin, never above the native
            // scale; a root 700 high at grid scale 1 on a 600-pixel screen gives 570 / 700 ≈ 0.81.
            float scale = Math.Min(1, Math.Min((Screen.height - 30) / (root.sizeDelta.y * gridScale.y), (Screen.width - 30) / (root.sizeDelta.x * gridScale.x)));
            var adaptiveScale = new Vector3(gridScale.x / parentScale.x * scale, gridScale.y / parentScale.y * scale, 1);
            // Rescales and clamps to the screen only when scale, position or screen size changed,
            // and records the values that were clamped.
            if (root.localScale != adaptiveScale || root.anchoredPosition != lastPosition || Screen.width != lastScreenWidth || Screen.height != lastScreenHeight)
            { root.localScale = adaptiveScale; Utils.ClampUIToScreen(root); lastPosition = root.anchoredPosition; lastScreenWidth = Screen.width; lastScreenHeight = Screen.height; }
            // Gui.SetInventorySize is called only when the backpack's row count changes.
            int rows = player.GetInventory().GetHeight(); if (rows != lastRows) { Gui.SetInventorySize(rows); lastRows = rows; }
        }
        /// <summary>
        /// Immediate refresh after an action; it does nothing while the panel is hidden and makes
        /// the stats update too.
        /// </summary>
        private void RefreshNow() { if (player == null || root == null || !root.gameObject.activeSelf) return; nextStats = 0; RefreshAssignments(); RefreshVisuals(); }

        /// <summary>
        /// First pass: weapon and ammo slots are re-read from their stores on every call and
        /// dropped if not in the backpack, quick slots are emptied, and equipment slots lose items
        /// that are unequipped or gone. Second pass: backpack items fill quick and equipment slots.
        /// </summary>
        private void RefreshAssignments()
        {
            if (player == null) return;
            var inventory = player.GetInventory();
            foreach (var slot in slots)
            {
                if (slot.Set >= 0 || slot.Ammo)
                {
                    slot.Ghost = slot.Set >= 0 && slot.Offhand && WeaponSets.Locked(player, slot.Set);
                    // A locked off-hand asks for the primary item (offhand false), so it shows the
                    // set's two-handed weapon dimmed.
                    slot.Item = slot.Ammo ? player.GetAmmoItem() : WeaponSets.Get(player, slot.Set, !slot.Ghost && slot.Offhand);
                    if (slot.Item != null && !inventory.ContainsItem(slot.Item)) slot.Item = null;
                }
                else if (slot.Quick >= 0 || (slot.Item != null && (!slot.Item.m_equipped || !inventory.ContainsItem(slot.Item)))) slot.Item = null;
            }
            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_customData.TryGetValue("au.quarazo.rpgequipment.quick", out var raw))
                {
                    // Only "0", "1" and "2" map to quick slots; other values are ignored, and the
                    // first matching item in backpack order fills a slot.
                    int index = raw == "0" ? 0 : raw == "1" ? 1 : raw == "2" ? 2 : -1;
                    if (index >= 0 && quickSlots[index].Item == null) quickSlots[index].Item = item;
                }
                // An equipped item keeps the slot it already has; otherwise it takes the first
                // empty slot of its type, so equipment stays put across refreshes.
                if (item.m_equipped)
                {
                    bool assigned = false; Slot vacant = null;
                    foreach (var slot in slots)
                    {
                        if (slot.Set >= 0 || slot.Ammo || slot.Quick >= 0 || slot.Type != item.m_shared.m_itemType) continue;
                        if (ReferenceEquals(slot.Item, item)) { assigned = true; break; }
                        if (slot.Item == null && vacant == null) vacant = slot;
                    }
                    if (!assigned && vacant != null) vacant.Item = item;
                }
            }
        }
        /// <summary>
        /// Stats update once a second, key labels only when the plugin's key revision changes, set
        /// labels on every call, and slot parts only when their cached values differ.
        /// </summary>
        private void RefreshVisuals()
        {
            if (Time.unscaledTime >= nextStats)
            { nextStats = Time.unscaledTime + 1f; string value = "Armour " + player.GetBodyArmor().ToString("0") + "  |  " + player.GetMaxCarryWeight().ToString("0"); if (stats.text != value) stats.text = value; }
            if (lastKeys != plugin.KeyRevision)
            {
                lastKeys = plugin.KeyRevision;
                // The "Set key" placeholder is shown as a blank, and modifier names are shortened,
                // so LeftControl becomes Ctrl.
                foreach (var quick in quickSlots) { quick.Key = plugin.KeyLabel(quick.Quick); if (quick.KeyText != null) quick.KeyText.text = quick.Key == "Set key" ? "" : quick.Key.Replace("LeftControl","Ctrl").Replace("LeftShift","Shift").Replace("LeftAlt","Alt"); quick.TooltipDue = 0; }
            }
            // A set is labelled "Active" when WeaponSets.Matches is true for it, and its key drops
            // "Alpha" as the key picker does.
            for (int i = 0; i < 2; ++i) setLabels[i].text = (WeaponSets.Matches(player, i) ? "Active " : "Equip ") + (i + 1) + " [" + plugin.SetKeys[i].Value.ToString().Replace("LeftAlt","Alt").Replace("LeftShift","Shift").Replace("LeftControl","Ctrl").Replace("Alpha","") + "]";
            foreach (var slot in slots)
            {
                var item = slot.Item;
                slot.Icon.color = slot.Ghost ? new Color(1, 1, 1, .28f) : Color.white;
                // A weapon slot shows "Missing - reassign" when it is empty but WeaponSets.Saved
                // returns a non-empty string for it.
                if (slot.Set >= 0 && slot.Text != null) slot.Text.text = slot.Ghost ? "Both hands" : item == null && WeaponSets.Saved(player, slot.Set, slot.Offhand) != "" ? "Missing - reassign" : slot.Label;
                var element = slot.Element; bool drawChanged = !ReferenceEquals(item, slot.DrawnItem);
                if (drawChanged)
                {
                    slot.DrawnItem = item; slot.Icon.enabled = item != null;
                    element.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
                    element.m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1;
                    element.m_durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability);
                    // Resetting the caches to -1 makes the checks below redraw sprite, amount,
                    // quality and durability for the new item.
                    slot.Stack = slot.Quality = slot.Variant = -1; slot.Durability = -1; slot.TooltipDue = 0;
                }
                // A locked off-hand never shows the equipped marker, even though its item is the
                // equipped primary.
                bool equipped = !slot.Ghost && item != null && item.m_equipped;
                if (drawChanged || slot.Equipped != equipped) { element.m_equiped.enabled = equipped; slot.Equipped = equipped; slot.TooltipDue = 0; }
                if (item != null)
                {
                    if (slot.Variant != item.m_variant) { slot.Variant = item.m_variant; slot.Icon.sprite = item.GetIcon(); }
                    // The amount shows stack over maximum, such as 20/50, and only when the item
                    // can stack.
                    if (slot.Stack != item.m_stack) { slot.Stack = item.m_stack; if (element.m_amount.enabled) element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize; }
                    if (slot.Quality != item.m_quality) { slot.Quality = item.m_quality; if (element.m_quality.enabled) element.m_quality.text = item.m_quality.ToString(); }
                    if (item.m_shared.m_useDurability)
                    {
                        float durability = item.GetDurabilityPercentage();
                        if (slot.Durability != durability) { slot.Durability = durability; element.m_durability.SetValue(durability); }
                    }
                }
                // A hovered tooltip is rebuilt at most once a second unless TooltipDue was reset
                // to 0.
                if (slot.Hovered && Time.unscaledTime >= slot.TooltipDue) UpdateTooltip(slot);
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored; entering a slot refreshes assignments so the tooltip
        /// describes the current item.
        /// </summary>
        internal void HoverSlot(int index, bool entered)
        {
            if (index < 0 || index >= slots.Count) return;
            var slot = slots[index]; slot.Hovered = entered;
            if (entered && player != null) { RefreshAssignments(); UpdateTooltip(slot); }
        }
        /// <summary>
        /// Builds text from the slot label, the item's own tooltip and usage hints for the slot's
        /// kind, then schedules the next rebuild one second later.
        /// </summary>
        private void UpdateTooltip(Slot slot)
        {
            slot.TooltipDue = Time.unscaledTime + 1f;
            string text = slot.Label + "\n";
            if (slot.Item != null) text += slot.Item.GetTooltip(slot.Item.m_quality) + "\n";
            if (slot.Set >= 0) text += slot.Ghost ? "Off-hand locked: this primary occupies both hands." : "Saved backpack reference, not extra storage.\nLeft-click: equip set | Right-click: choose / clear\nDrag from backpack: assign | Drag back: unassign";
            else if (slot.Ammo) text += "Native selected ammo. Drag ammo here or right-click to choose.\nShared across both sets; normal game ammo fallback applies.";
            else text += slot.Quick >= 0 ? "Drag an item here. Drag back to backpack: unassign\nRight-click: set key | Key: " + plugin.KeyLabel(slot.Quick) : "Drag matching equipment here to equip or replace.\nDrag back to backpack: unequip\nLeft-click: unequip / choose | Right-click: choose replacement";
            slot.Tooltip.Set("", text, null, Vector2.zero);
        }
        /// <summary>
        /// Ends any drag first, so the floating icon on the root canvas is destroyed along with the
        /// panel.
        /// </summary>
        public void Dispose() { CancelSlotDrag(); if (root != null) Object.Destroy(root.gameObject); }
    }
}
