// Stand-in for the game's own screens (global namespace and GUIFramework), which cannot be had
// here: the inventory screen with its player frame, backpack grid and slot prefab, the carried
// item, tooltips, the text input and popup, the HUD's messages and the screen clamp. Objects are
// built as plain trees; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField { }
}

public class GuiBar : MonoBehaviour
{
    public float m_value;
    public void SetValue(float value) { m_value = Math.Max(0f, Math.Min(1f, value)); }
}

/// <summary>Shows its text while the pointer is over it.</summary>
public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public static UITooltip m_current;
    public GameObject m_tooltipPrefab;
    public string m_topic = "", m_text = "";
    public void Set(string topic, string text, RectTransform anchor, Vector2 offset) { m_topic = topic; m_text = text; }
    public void OnPointerEnter(PointerEventData data) { if (m_tooltipPrefab != null) m_current = this; }
    public void OnPointerExit(PointerEventData data) { if (m_current == this) m_current = null; }
}

public class UIInputHandler : MonoBehaviour, IPointerClickHandler
{
    public Action<UIInputHandler> m_onLeftClick;
    public void OnPointerClick(PointerEventData data) { if (data.button == PointerEventData.InputButton.Left) m_onLeftClick?.Invoke(this); }
}
/// <summary>The game's drag handler on grid cells; the game's drag starts from a click on a cell.</summary>
public class UIDragHandler : MonoBehaviour { }

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food;
    public TMP_Text m_amount, m_quality;
    public GameObject m_selected;
    public GuiBar m_durability;
    public Button m_button;
    public UITooltip m_tooltip;
    public Vector2i m_pos;
    public void Initialize(int x, int y) { m_pos = new Vector2i(x, y); }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onSelected;
    public readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    public Inventory m_inventory;
    /// <summary>Lays out one cell per column and row; a left click on a cell selects what lies there.</summary>
    internal void Build(int width, int rows)
    {
        foreach (var old in m_elements) Object.Destroy(old.gameObject);
        m_elements.Clear();
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < width; x++)
            {
                var element = Object.Instantiate(m_elementPrefab, m_gridRoot).GetComponent<InventoryElement>(); element.Initialize(x, y);
                ((RectTransform)element.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                element.GetComponent<UIInputHandler>().m_onLeftClick = h => m_onSelected?.Invoke(this, m_inventory?.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos);
                m_elements.Add(element);
            }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_inventoryRoot;
    public RectTransform m_player;
    public TMP_Text m_playerName;
    public InventoryGrid m_playerGrid;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount;
    const int Rows = 4;

    static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(T)); go.transform.SetParent(parent, false); return go.GetComponent<T>();
    }
    void Awake()
    {
        instance = this;
        if (GetComponent<Canvas>() == null) gameObject.AddComponent<Canvas>();
        // The screen's top-left corner: the screen lays out downwards from there.
        var root = Child<RectTransform>(transform, "root"); root.anchoredPosition = new Vector2(0, Screen.height);
        m_inventoryRoot = root.gameObject; m_inventoryRoot.SetActive(false);
        var frame = Child<Image>(m_inventoryRoot.transform, "Player"); frame.sprite = new Sprite { name = "woodpanel_bkg" }; frame.type = Image.Type.Sliced;
        m_player = (RectTransform)frame.transform; m_player.sizeDelta = new Vector2(600, 400);
        m_playerName = Child<TextMeshProUGUI>(m_player, "Name"); m_playerName.font = new TMP_FontAsset { name = "GameFont" };
        m_playerGrid = Child<InventoryGrid>(m_player, "PlayerGrid"); m_playerGrid.m_gridRoot = Child<RectTransform>(m_playerGrid.transform, "Root");
        m_playerGrid.m_elementPrefab = ElementPrefab(); m_playerGrid.m_onSelected = OnSelectedItem;
        SetInventorySize(Rows);
    }
    GameObject ElementPrefab()
    {
        var go = new GameObject("InventoryElement", typeof(RectTransform), typeof(Image), typeof(Button), typeof(UITooltip), typeof(UIInputHandler), typeof(UIDragHandler), typeof(InventoryElement));
        ((RectTransform)go.transform).sizeDelta = new Vector2(64, 64);
        var e = go.GetComponent<InventoryElement>(); e.m_button = go.GetComponent<Button>(); e.m_button.targetGraphic = go.GetComponent<Image>();
        e.m_tooltip = go.GetComponent<UITooltip>(); e.m_tooltip.m_tooltipPrefab = new GameObject("InventoryTooltip", typeof(RectTransform), typeof(TextMeshProUGUI));
        e.m_icon = Child<Image>(go.transform, "icon"); e.m_equiped = Child<Image>(go.transform, "equiped"); e.m_queued = Child<Image>(go.transform, "queued");
        e.m_noteleport = Child<Image>(go.transform, "noteleport"); e.m_food = Child<Image>(go.transform, "foodicon");
        e.m_amount = Child<TextMeshProUGUI>(go.transform, "amount"); e.m_quality = Child<TextMeshProUGUI>(go.transform, "quality");
        e.m_selected = Child<RectTransform>(go.transform, "selected").gameObject; e.m_durability = Child<GuiBar>(go.transform, "durability");
        Child<TextMeshProUGUI>(go.transform, "binding");
        return go;
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;
    public void Show()
    {
        m_inventoryRoot.SetActive(true);
        if (Player.m_localPlayer != null) { m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory(); m_playerName.text = Player.m_localPlayer.name; }
        SetInventorySize(Rows);
    }
    public void Hide() { m_inventoryRoot.SetActive(false); SetupDragItem(null, null, 1); }
    /// <summary>Shows the given number of backpack rows.</summary>
    public void SetInventorySize(int rows) => m_playerGrid.Build(m_playerGrid.m_inventory?.GetWidth() ?? 8, rows);
    /// <summary>A click on a cell picks its item up; with an item carried, a click on a free cell of the same inventory puts it there.</summary>
    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragItem == null) { if (item != null) SetupDragItem(item, grid.m_inventory, item.m_stack); return; }
        if (item == null && grid.m_inventory == m_dragInventory) m_dragItem.m_gridPos = pos;
        SetupDragItem(null, null, 1);
    }
    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount; }
}

/// <summary>The game's text entry dialog.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public GUIFramework.GuiInputField m_inputField;
    void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeInHierarchy;
}

public class UnifiedPopup : MonoBehaviour
{
    static UnifiedPopup instance;
    void Awake() { instance = this; }
    public static bool WasVisibleThisFrame() => instance != null && instance.isActiveAndEnabled;
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();
    void Awake() { instance = this; }
    public void ShowMessage(string text) { m_messages.Add(text); Debug.Log("HUD: " + text); }
}

public static class Utils
{
    /// <summary>Moves a screen-space rectangle back inside the screen.</summary>
    public static void ClampUIToScreen(RectTransform rt)
    {
        var scale = rt.lossyScale; var size = new Vector2(rt.sizeDelta.x * scale.x, rt.sizeDelta.y * scale.y); var at = rt.position;
        float left = at.x - rt.pivot.x * size.x, bottom = at.y - rt.pivot.y * size.y;
        float dx = left < 0 ? -left : Math.Min(0, Screen.width - (left + size.x)), dy = bottom < 0 ? -bottom : Math.Min(0, Screen.height - (bottom + size.y));
        var parentScale = rt.parent == null ? Vector3.one : rt.parent.lossyScale;
        rt.anchoredPosition += new Vector2(dx / parentScale.x, dy / parentScale.y);
    }
}
