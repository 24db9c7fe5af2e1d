// Stand-in for STRAFTAT (the game's own classes): the player body: FirstPersonController, PlayerHealth, PlayerPickup,
// PlayerSetup, PlayerValues, PlayerShoot, FPArms, CustomAddForce, HatPosition, VisualInfo, SlopeSlide.
using System.Runtime.CompilerServices;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class FirstPersonController : NetworkBehaviour
{
    public static FirstPersonController instance;

    public Camera playerCamera;
    public GameObject playerCameraHolder;
    public CharacterController characterController;
    public CustomAddForce customForceScript;
    public PlayerPickup playerPickupScript;
    public SlopeSlide slopeSlideScript;

    public InputAction move, jump, crouch, fire1, fire2, zoom, leanLeft, leanRight;

    public Vector2 currentInput;
    public Vector3 moveDirection;
    public Vector3 customForceFinal;
    public float rotationX;
    public float playerSpeed;
    public float jumpForce = 9f, jumpFactor = 1f;
    private float walkSpeed = 8f, gravity = 25f;
    public float lookSpeedX = 2f, lookSpeedY = 2f, lookSpeedAim = 1f, lookSpeedAimNoScope = 1.5f;
    public float defaultFOV = 103f;
    public bool aimToggle, camController = true, CanWallJump;
    public bool isSliding, IsSliding, isCrouching, isLeaning, isZooming;

    private bool isLeaningLeft, isLeaningRight, crouchPress;
    private Transform leanCamera;
    private float standHeight = 2f;
    private Animator animator;
    private AudioClip groundSlideClip;

    private void Awake()
    {
        animator = GetComponent<Animator>();
        if (playerCameraHolder != null) leanCamera = playerCameraHolder.transform.GetChild(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        if (IsOwner) instance = this;
    }

    private void Start()
    {
        if (IsOwner) instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        if (instance == this) instance = null;
    }

    // Only the owner's body reads input and moves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!IsOwner || characterController == null) return;
        HandleMovementInput();
        HandleMouseLook();
        HandleZoom();
        HandleCrouch();
        if (jump != null && jump.WasPressedThisFrame() && characterController.isGrounded) Jump();
        if (characterController.isGrounded && moveDirection.y < 0f) moveDirection.y = -1f;
        moveDirection.y -= gravity * Time.deltaTime;
        characterController.Move((moveDirection + customForceFinal) * Time.deltaTime);
        playerSpeed = new Vector2(moveDirection.x, moveDirection.z).magnitude;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleMovementInput()
    {
        currentInput = move != null ? move.ReadValue<Vector2>() * walkSpeed : Vector2.zero;
        float y = moveDirection.y;
        moveDirection = transform.forward * currentInput.y + transform.right * currentInput.x;
        moveDirection.y = y;
    }

    // The view follows rotationX (pitch) and the body's yaw; GameStandIn.Look turns them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleMouseLook()
    {
        rotationX = Mathf.Clamp(rotationX, -90f, 90f);
        if (playerCameraHolder != null) playerCameraHolder.transform.localRotation = Quaternion.Euler(rotationX, 0f, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleZoom()
    {
        isZooming = zoom != null && zoom.IsPressed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleCrouch()
    {
        crouchPress = crouch != null && crouch.IsPressed();
        isCrouching = crouchPress;
        AdjustHeight(crouchPress ? standHeight / 2f : standHeight);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AdjustHeight(float height)
    {
        characterController.height = height;
        characterController.center = new Vector3(0f, height / 2f, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Jump()
    {
        moveDirection.y = jumpForce;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EndSlide()
    {
        isSliding = IsSliding = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillShockWave()
    {
        customForceFinal = Vector3.zero;
    }
}

// The slide on slopes; only its flags are read.
public class SlopeSlide : MonoBehaviour
{
    public bool isCrouchSlopeSliding, slopeSlideTrigger, slopeSlideTrigger2, sprintSlideTrigger;
}

// Pushes (explosions, knockback) that fade out.
public class CustomAddForce : MonoBehaviour
{
    private Vector3 impact;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var p = GetComponent<FirstPersonController>();
        if (p != null) p.customForceFinal = impact;
        impact = Vector3.Lerp(impact, Vector3.zero, 5f * Time.deltaTime);
    }
}

public class PlayerHealth : NetworkBehaviour
{
    public float health = 4f;
    public float fullHealth = 4f;
    public bool isKilled, isShot;
    public Transform killer;
    public PlayerValues playerValues;
    public FirstPersonController controller;
    public GameObject graphics;

    private GameObject bloodFX;
    private GameObject[] bodyParts;
    private bool spawnedRagdoll;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        controller = GetComponent<FirstPersonController>();
        playerValues = GetComponent<PlayerValues>();
        health = fullHealth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { }

    // Takes the damage off; at none left the body is killed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveHealth(float damage)
    {
        if (isKilled) return;
        sync___set_value_health(health - damage, true);
        sync___set_value_isShot(true, true);
        if (health <= 0f)
        {
            sync___set_value_isKilled(true, true);
            RpcLogic___ExplodeForAll_2813745212(transform.position);
        }
    }

    // The death for everyone: the body's graphics go; in explore a player comes back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___ExplodeForAll_2813745212(Vector3 position)
    {
        if (graphics != null) graphics.SetActive(false);
        PauseManager pm = PauseManager.Instance;
        if (pm != null) pm.WriteLog(name + " died");
        if (SteamLobby.Instance.isInExplorationMap && playerValues.playerClient != null) GameStandIn.BringBack(playerValues.playerClient);
    }

    public float sync___get_value_health() => health;
    public void sync___set_value_health(float value, bool asServer) { health = value; }
    public bool sync___get_value_isKilled() => isKilled;
    public void sync___set_value_isKilled(bool value, bool asServer) { isKilled = value; }
    public void sync___set_value_isShot(bool value, bool asServer) { isShot = value; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void sync___set_value_killer(Transform value, bool asServer) { killer = value; }
    public PlayerValues sync___get_value_playerValues() => playerValues;
}

public class PlayerValues : NetworkBehaviour
{
    public ClientInstance playerClient;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    public ClientInstance sync___get_value_playerClient() => playerClient;
    public void sync___set_value_playerClient(ClientInstance value, bool asServer) { playerClient = value; }
}

public class PlayerPickup : NetworkBehaviour
{
    public GameObject objInHand, objInLeftHand;
    public bool hasObjectInHand;
    public Animator globalAnimator;
    public FPArms fpArms;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { }

    // Walking onto a spawner's item with an empty hand takes it.
    private void Update()
    {
        if (!IsOwner || objInHand != null) return;
        foreach (ItemSpawner sp in FindObjectsOfType<ItemSpawner>())
        {
            ItemBehaviour item = sp.ItemBehaviour;
            if (item != null && !item.isTaken && item.rootObject == null && item.transform.parent == sp.transform
                && (item.transform.position - transform.position - Vector3.up).sqrMagnitude < 2.25f)
            {
                PickupObject(item.gameObject);
                return;
            }
        }
    }

    // Puts the item in the right hand, in front of the camera.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickupObject(GameObject obj)
    {
        var weapon = obj.GetComponent<Weapon>();
        if (weapon != null) weapon.inRightHand = true;
        var cam = GetComponent<FirstPersonController>().playerCamera;
        obj.transform.SetParent(cam.transform, false);
        obj.transform.localPosition = new Vector3(0.3f, -0.3f, 0.6f);
        obj.transform.localRotation = Quaternion.identity;
        sync___set_value_objInHand(obj, true);
        sync___set_value_hasObjectInHand(true, true);
    }

    // Sets the arms back up for what the hands hold.
    public void HandsReconstruct()
    {
        hasObjectInHand = objInHand != null;
        if (fpArms != null) fpArms.gameObject.SetActive(true);
    }

    public GameObject sync___get_value_objInHand() => objInHand;
    public GameObject sync___get_value_objInLeftHand() => objInLeftHand;
    public void sync___set_value_objInHand(GameObject value, bool asServer) { objInHand = value; Hold(value); }
    public void sync___set_value_objInLeftHand(GameObject value, bool asServer) { objInLeftHand = value; Hold(value); }

    // What a hand takes becomes the holder's, on every client.
    private void Hold(GameObject obj)
    {
        if (obj == null) return;
        var item = obj.GetComponent<ItemBehaviour>();
        if (item != null) { item.isTaken = true; item.rootObject = gameObject; item.playerPickup = this; }
        var weapon = obj.GetComponent<Weapon>();
        if (weapon != null) weapon.rootObject = gameObject;
    }
    public void sync___set_value_hasObjectInHand(bool value, bool asServer) { hasObjectInHand = value; }
}

public class PlayerSetup : NetworkBehaviour
{
    public GameObject hat;
    public Transform hatToWearPosition;
    public GameObject[] meshesToChange = new GameObject[0];
    public GameObject[] fpArmsSuits = new GameObject[0];
    public Material normalMat;
    public GameObject[] fpArms = new GameObject[0];
    public Camera[] cameras = new Camera[0];
    public int mat;

    public int sync___get_value_mat() => mat;
    public void sync___set_value_mat(int value, bool asServer) { mat = value; }

    // Puts the hat on the body.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___ChangeDress_1530414585(GameObject player, GameObject hatToWear, Vector3 forward)
    {
        if (hatToWear == null || hatToWearPosition == null) return;
        hat = Object.Instantiate(hatToWear, hatToWearPosition);
        if (hat.GetComponent<HatPosition>() == null) hat.AddComponent<HatPosition>();
    }

    // The stunned look: mat 0 is the normal one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___StunMatObservers_3316948804(int matIndex)
    {
        mat = matIndex;
    }
}

public class PlayerShoot : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { }
}

// The first person arms; they sway when jumping and falling.
public class FPArms : MonoBehaviour
{
    public float maxRotationAmount = 5f;
    private Vector3 jumpOffset, fallOffset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var p = GetComponentInParent<FirstPersonController>();
        float vy = p != null ? p.moveDirection.y : 0f;
        jumpOffset = new Vector3(0f, Mathf.Clamp(vy, 0f, 1f) * -0.05f, 0f);
        fallOffset = new Vector3(0f, Mathf.Clamp(-vy, 0f, 1f) * 0.05f, 0f);
    }
}

// Marks a worn hat.
public class HatPosition : MonoBehaviour { }

// The name tag over a body.
public class VisualInfo : MonoBehaviour
{
    public Camera cam;
    public GameObject container;
    public new TextMeshProUGUI name;
}
