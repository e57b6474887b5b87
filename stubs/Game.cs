// Stand-in for the game's own classes that the plug-in reads and patches: carts, grabbable objects, doors, extraction, truck, level, players, chat and helpers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public List<PhysGrabber> playerGrabbing = new();

    private void Awake() => rb = GetComponent<Rigidbody>();
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PhysGrabCart : MonoBehaviour
{
    public enum State { Locked, Dragged, Handled }

    public bool isSmallCart;
    public State currentState;
    public Transform inCart;
    public int haulCurrent;
    public PhysGrabObject physGrabObject;
    public List<PhysGrabObject> itemsInCart = new();
    public List<Collider> capsuleColliders = new();
    public List<Collider> cartInside = new();
    public PhysicMaterial physMaterialNormal = new() { name = "Normal" };
    public PhysicMaterial physMaterialSlippery = new() { name = "Slippery" };

    private void Start() => physGrabObject = GetComponent<PhysGrabObject>();
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool broken;
    public bool dead;

    /// <summary>Breaks the door off: it no longer stands in the way.</summary>
    public void DestroyHinge()
    {
        broken = true;
        gameObject.SetActive(false);
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Complete }

    public State currentState;
    public bool isLocked;

    /// <summary>The button: an idle, unlocked point starts.</summary>
    public void OnClick()
    {
        if (currentState == State.Idle && !isLocked) currentState = State.Active;
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> extractionPointList = new();

    private void Awake() => instance = this;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake() => instance = this;
}

public class TruckHealer : MonoBehaviour
{
    public static TruckHealer instance;

    private void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake() => Instance = this;
}

public class Level : Object
{
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public int levelsCompleted;

    private void Awake() => instance = this;
}

public class ChatManager : MonoBehaviour
{
    public enum ChatState { Inactive, Active, Possessed, Send }

    public static ChatManager instance;
    public ChatState chatState;

    private void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isDisabled;
    public string playerName;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class PlayerTumble : MonoBehaviour
{
}

public class ItemGun : MonoBehaviour
{
    /// <summary>How many times the gun went off by itself.</summary>
    public int misfires;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Misfire() => misfires++;
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent;
}

public class Enemy : MonoBehaviour
{
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
}

public class EnemyRigidbody : MonoBehaviour
{
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
}

public class Module : MonoBehaviour
{
}

public static class SemiFunc
{
    private static readonly PhysicMaterial GrabObjectMaterial = new() { name = "PhysGrabObject" };

    /// <summary>The last big message shown, and when.</summary>
    public static string LastBigMessage;
    public static float LastBigMessageTime = -1f;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    /// <summary>
    /// Only records the text and the time it was shown. The emoji, size and both colors are
    /// ignored, and nothing is drawn, whereas the game's call shows the message on screen.
    /// </summary>
    public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash)
    {
        LastBigMessage = message;
        LastBigMessageTime = Time.time;
    }

    public static PhysicMaterial PhysicMaterialPhysGrabObject() => GrabObjectMaterial;

    public static List<PlayerAvatar> PlayerGetAll() => Object.FindObjectsOfType<PlayerAvatar>().ToList();
}
