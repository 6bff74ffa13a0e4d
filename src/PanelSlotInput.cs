using UnityEngine;
using UnityEngine.EventSystems;

namespace RPGEquipment;

/// <summary>Passes a panel slot's pointer events on to the panel; a left click reaches it through the slot's button.</summary>
internal sealed class PanelSlotInput : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    internal EquipmentPanel Panel;
    internal int Slot;
    public void OnPointerClick(PointerEventData data) { if (data.button == PointerEventData.InputButton.Right) Panel.ContextSlot(Slot); }
    public void OnPointerEnter(PointerEventData data) => Panel.HoverSlot(Slot, true);
    public void OnPointerExit(PointerEventData data) => Panel.HoverSlot(Slot, false);
    public void OnBeginDrag(PointerEventData data) => Panel.BeginSlotDrag(Slot, data);
    public void OnDrag(PointerEventData data) => Panel.MoveSlotDrag(data);
    public void OnEndDrag(PointerEventData data) => Panel.EndSlotDrag(data);
}
