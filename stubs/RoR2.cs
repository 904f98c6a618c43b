// Stand-in for Risk of Rain 2 (RoR2, RoR2.UI, EntityStates): the game's components that LocaterFix reads,
// as plain state on the stand-in Unity scene. Trackers answer from the live scene, and each interactable
// answers GetInteractability from its own state.
using System.Collections.Generic;
using EntityStates;
using EntityStates.Interactables.TrialGong;
using TMPro;
using UnityEngine;

namespace RoR2
{
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public enum ItemTier { Tier1 }

    public interface IInteractable
    {
        Interactability GetInteractability(Interactor activator);
    }

    // A component whose static instance is the one added last, until it is destroyed.
    public abstract class InstanceBehaviour<T> : MonoBehaviour where T : InstanceBehaviour<T>
    {
        public static T instance { get; private set; }

        private void Awake() => instance = (T)this;

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }

    // An interactable that answers from its interactability field.
    public abstract class InteractableBehaviour : MonoBehaviour, IInteractable
    {
        public Interactability interactability = Interactability.Available;

        public Interactability GetInteractability(Interactor activator) => interactability;
    }

    public static class InstanceTracker
    {
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour => Object.LiveInstances<T>();
    }

    public static class InterfaceInstanceTracker<T>
    {
        public static List<T> GetInstancesList() => Object.LiveInstances<T>();
    }

    public class SceneDirector : MonoBehaviour
    {
        // The game spawns the stage's interactables here; the stand-in scene is built by its caller.
        private void PopulateScene()
        {
        }
    }

    public sealed class Run : InstanceBehaviour<Run>
    {
    }

    public sealed class Stage : InstanceBehaviour<Stage>
    {
    }

    public sealed class LocalUser
    {
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsersList = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        /// <summary>
        /// Always the object's own position here, whereas the game uses the body's core transform
        /// when it has one.
        /// </summary>
        public Vector3 corePosition => transform.position;
    }

    public sealed class Interactor : MonoBehaviour
    {
    }

    public sealed class PurchaseInteraction : MonoBehaviour, IInteractable
    {
        public bool available = true;
        public string displayNameToken;
        public bool isGoldShrine;

        /// <summary>
        /// Answers only from available here. The game's PurchaseInteraction also weighs the
        /// activator and gives ConditionsNotMet when the activator cannot pay the cost.
        /// </summary>
        public Interactability GetInteractability(Interactor activator) => available ? Interactability.Available : Interactability.Disabled;
    }

    public sealed class DronePurchaseRepair : MonoBehaviour
    {
    }

    public sealed class SummonMasterBehavior : MonoBehaviour
    {
        public GameObject masterPrefab;
    }

    public sealed class ShrineCompulsionBehaviour : MonoBehaviour
    {
    }

    public sealed class ShrineDreadBehavior : MonoBehaviour
    {
    }

    public sealed class ShrineDeathBehavior : MonoBehaviour
    {
    }

    public sealed class ShrineCatastropheBehavior : MonoBehaviour
    {
    }

    public sealed class ShrineCleanseBehavior : InteractableBehaviour
    {
    }

    public struct PickupIndex
    {
        public readonly int value;

        public PickupIndex(int value) => this.value = value;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
    }

    public sealed class PickupDef
    {
        public ItemTier itemTier;
    }

    public static class PickupCatalog
    {
        private static readonly List<PickupDef> pickupDefs = new List<PickupDef>();

        public static PickupIndex Register(PickupDef def)
        {
            pickupDefs.Add(def);
            return new PickupIndex(pickupDefs.Count - 1);
        }

        public static PickupDef GetPickupDef(PickupIndex index) => index.value >= 0 && index.value < pickupDefs.Count ? pickupDefs[index.value] : null;
    }

    public sealed class GenericPickupController : InteractableBehaviour
    {
        public UniquePickup pickup;
    }

    public sealed class PickupPickerController : MonoBehaviour, IInteractable
    {
        public bool available = true;
        public Option[] options;

        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public Interactability GetInteractability(Interactor activator) => available ? Interactability.Available : Interactability.Disabled;
    }

    public sealed class CursedBookDramaticPickup : MonoBehaviour
    {
    }

    public struct LocalSacrificeData
    {
        public bool isValid;
        public bool isAlive;
    }

    public sealed class WakeController : InstanceBehaviour<WakeController>, IInteractable
    {
        public MissionStatus missionStatus;

        public enum MissionStatus { NotAlive, Ongoing }

        public Interactability GetInteractability(Interactor activator) => missionStatus == MissionStatus.NotAlive ? Interactability.Available : Interactability.Disabled;

        public LocalSacrificeData GetInstanceDataFromGameObject(GameObject target)
        {
            WakeDonationController donation = target ? target.GetComponent<WakeDonationController>() : null;
            return new LocalSacrificeData { isValid = donation, isAlive = donation && donation.alive };
        }
    }

    public sealed class HelpWakeController : MonoBehaviour
    {
        public static List<HelpWakeController> instancesList => LiveInstances<HelpWakeController>();
    }

    public sealed class WakeDonationController : InteractableBehaviour
    {
        public bool alive = true;
    }

    public sealed class WakeStop : InteractableBehaviour
    {
    }

    public sealed class GrantHexesController : InteractableBehaviour
    {
    }

    public sealed class DrainItemsAndDropMultiChoicePotentialController : InteractableBehaviour
    {
    }

    public sealed class HallowingShrineSplitNode : MonoBehaviour
    {
    }

    public sealed class GenericInteraction : InteractableBehaviour
    {
        public string contextToken;
        public UnityEngine.Events.UnityEvent onActivation = new UnityEngine.Events.UnityEvent();
    }

    public sealed class SceneExitController : MonoBehaviour
    {
    }

    public sealed class TeleporterInteraction : InstanceBehaviour<TeleporterInteraction>
    {
    }

    public sealed class TrialGongInteraction : MonoBehaviour, IInteractable
    {
        public bool Network_available = true;
        public EntityState trialGongState;

        public Interactability GetInteractability(Interactor activator) => Network_available && trialGongState is GongWaitForInteraction ? Interactability.Available : Interactability.Disabled;
    }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public EntityState state;
    }

    public sealed class ArenaMissionController : InstanceBehaviour<ArenaMissionController>
    {
        public GameObject[] nullWards;
        public int clearedRounds;
        public int totalRoundsMax;
    }

    public sealed class PortalStatueBehavior : MonoBehaviour
    {
        public PortalType portalType;

        public enum PortalType { Shop, Goldshores, Coin }
    }

    public sealed class Language
    {
        public static Language currentLanguage;
        public readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();
        public string name;

        /// <summary>
        /// Looks only in the current language here, whereas the game tries English before returning
        /// the token.
        /// </summary>
        public static string GetString(string token) => currentLanguage != null && currentLanguage.stringsByToken.TryGetValue(token, out string text) ? text : token;
    }
}

namespace RoR2.UI
{
    /// <summary>
    /// Only holds fields here, whereas the game's component updates its sprites and texts every
    /// frame while enabled.
    /// </summary>
    public sealed class ChargeIndicatorController : MonoBehaviour
    {
        public SpriteRenderer[] iconSprites;
        public Color spriteBaseColor, spriteFlashColor, spriteChargedColor, spriteChargingColor;
        public TextMeshPro chargingText, pingText;
    }
}

namespace EntityStates
{
    public class EntityState
    {
    }
}

namespace EntityStates.Interactables.TrialGong
{
    public class GongWaitForInteraction : EntityState
    {
    }
}

namespace EntityStates.Missions.Arena.NullWard
{
    public class WardOnAndReady : EntityState
    {
    }
}
