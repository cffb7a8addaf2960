/*
 * Stand-in for the game's own types that src/ uses, as plain data: item spawners and items, the
 * ticket station with its queue and the guests' brains, the marker components of placed buildings
 * and desk parts, and the interactables of the ticket desk.
 */
using CayplayAI;
using I2.Loc;
using UnityEngine;
using UnityEngine.Events;

public class BaseItem : MonoBehaviour
{
    public bool inInventory;
}

public class ItemSpawner : MonoBehaviour
{
    public BaseItem Item;
    public List<BaseItem> LinkedItems = new();
}

public class TicketStation : MonoBehaviour
{
    public StationQueue Queue;
    public bool AreInteractionSlotsFree = true, CanBeUsedByVisitor = true, CanBeUsedByStaff = true;
}

public class Building : MonoBehaviour { }
public class Paintable : MonoBehaviour { }
public class UniqueID : MonoBehaviour { }
public class OutlineController : MonoBehaviour { }
public class TicketPrinterInteractable : MonoBehaviour { }

public class InteractableBase : MonoBehaviour
{
    public OutlineController OutlineController;
    public bool LockBehindGameState, EnableOutlineOnGameStage, CreateTaskOnEnable, CreateTaskOnGameStage, HighlightOnEnable,
        SingleUseInteraction, InteractionResetOnNewDay, InteractedToday, DestroyOnInteraction, NeedItemForInteraction,
        IsHeldInteraction, HasProgress, OnlyAllowHostInteract;
    public float InteractionPrice;
    public LocalizedString LocalizedInteractionName;
    /// <summary>Invoked when a player interacts.</summary>
    public UnityEvent OnInteraction = new();
}

public class OpenParkButtonInteractable : InteractableBase { }

namespace CayplayAI
{
    public class StationQueue : MonoBehaviour
    {
        /// <summary>The guests waiting, front first.</summary>
        public List<GuestBrain> Queue = new();
    }

    public class GuestBrain : MonoBehaviour
    {
        public MonoBehaviour TargetInteraction;
    }
}
