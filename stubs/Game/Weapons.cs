// Stand-in for STRAFTAT (the game's own classes): weapons and items: Weapon, Shotgun, DualLauncher, MeleeWeapon,
// ItemBehaviour, Spawner, ItemSpawner, PredictedProjectile, FlashPointObject.
using System.Collections;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;

public class Weapon : NetworkBehaviour
{
    private float damage = 1f;
    public float headMultiplier = 2f;
    public float timeBetweenFire = 0.15f;
    public float minSpread, maxSpread, movementFactor = 1f, duration = 0.1f;
    public bool needsAmmo = true, requireBothHands, revolverShake, akAnim, invertFire, isClicked, isReloading, reloadWeapon = true, ScopeAimWeapon = true;
    public bool inRightHand, inLeftHand;
    public int currentAmmo = 12, chargedBullets = 12;
    public Transform muzzleFlashPoint, shootPoint;
    public LayerMask playerLayer = ~0;
    public GameObject rootObject;
    public Animator animator;
    public AudioSource audio;
    public AudioClip headHitClip, bodyHitClip, deathClip;
    private GameObject bloodImpact, bulletTrail;

    private float fireTimer;
    private float reloadTime = 1f;
    private int chargerSize = 12;
    private Vector3 recoil = new Vector3(-0.5f, 0f, 0f);
    private Vector3 animationPunch = new Vector3(0f, 0f, -0.05f);
    private Vector3 foreArmAnimationPunch = new Vector3(0f, 0f, -0.03f);
    private bool instantComebackOnFire;
    private float playerKnockback;

    // The holder's fire action fires; an empty gun reloads.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        fireTimer -= Time.deltaTime;
        FirstPersonController p = rootObject != null ? rootObject.GetComponent<FirstPersonController>() : null;
        if (p == null || !p.IsOwner || (!inRightHand && !inLeftHand)) return;
        PlayerPickup hands = rootObject.GetComponent<PlayerPickup>();
        if (hands.objInHand != gameObject && hands.objInLeftHand != gameObject) return;
        InputAction fire = inLeftHand != invertFire ? p.fire2 : p.fire1;
        if (Input.GetKeyDown(KeyCode.R) && !isReloading && currentAmmo < chargerSize) StartCoroutine(Reload());
        isClicked = fire != null && fire.IsPressed();
        if (!isClicked || fireTimer > 0f || isReloading) return;
        if (needsAmmo && (currentAmmo <= 0 || chargedBullets <= 0)) { StartCoroutine(Reload()); return; }
        fireTimer = timeBetweenFire;
        if (needsAmmo) { sync___set_value_currentAmmo(currentAmmo - 1, true); chargedBullets--; }
        Fire(p.playerCamera.transform.position, p.playerCamera.transform.forward);
        ApplyRecoil(1f);
    }

    // The kick lifts the holder's view.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyRecoil(float times)
    {
        FirstPersonController p = rootObject != null ? rootObject.GetComponent<FirstPersonController>() : null;
        if (p != null) p.rotationX = Mathf.Clamp(p.rotationX + recoil.x * times, -90f, 90f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillServer(PlayerHealth enemy)
    {
        RpcLogic___KillServer_1870361512(enemy);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___KillServer_1870361512(PlayerHealth enemy)
    {
        enemy.RemoveHealth(enemy.health);
    }

    // One shot: a ray from the camera.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Fire(Vector3 origin, Vector3 direction)
    {
        Shoot(origin, direction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Shoot(Vector3 origin, Vector3 direction)
    {
        RaycastHit[] hits = Physics.RaycastAll(origin, direction, float.PositiveInfinity, playerLayer);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (rootObject != null && hit.transform.IsChildOf(rootObject.transform)) continue;
            PlayerHealth enemy = hit.collider.GetComponentInParent<PlayerHealth>();
            string part = hit.collider.name;
            if (enemy != null) GiveDamage(part == "Head_Col" || part == "Neck_1_Col" ? damage * headMultiplier : damage, enemy, part);
            else TriggerEnvironment(hit.collider.gameObject, hit.point);
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDamage(float damageToGive, PlayerHealth enemyHealth, string bodyPart)
    {
        bool head = bodyPart == "Head_Col" || bodyPart == "Neck_1_Col";
        LocalSound(enemyHealth.health - damageToGive <= 0f ? 2 : head ? 0 : 1);
        if (rootObject != null) enemyHealth.sync___set_value_killer(rootObject.transform, true);
        enemyHealth.RemoveHealth(damageToGive);
    }

    // Something that is not a player was hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerEnvironment(GameObject obj, Vector3 point) { }

    // 0 head hit, 1 body hit, 2 kill.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalSound(int kind)
    {
        AudioClip c = kind == 0 ? headHitClip : kind == 1 ? bodyHitClip : deathClip;
        if (audio != null && c != null) audio.PlayOneShot(c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Reload()
    {
        isReloading = true;
        yield return new WaitForSeconds(reloadTime);
        sync___set_value_currentAmmo(chargerSize, true);
        chargedBullets = chargerSize;
        isReloading = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillShockWave() { }

    public int sync___get_value_currentAmmo() => currentAmmo;
    public void sync___set_value_currentAmmo(int value, bool asServer) { currentAmmo = value; }
}

// Several pellets a shot, spread around the aim.
public class Shotgun : Weapon
{
    public Camera cam;
    private int bulletAmount = 8;
    private float spread = 0.05f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Fire(Vector3 origin, Vector3 direction)
    {
        for (int i = 0; i < bulletAmount; i++)
            Shoot(origin, (direction + Random.insideUnitSphere * spread).normalized);
    }
}

// Fires rockets.
public class DualLauncher : Weapon
{
    public PredictedProjectile projectile;
    public float launchForce = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Fire(Vector3 origin, Vector3 direction)
    {
        if (projectile == null) { Shoot(origin, direction); return; }
        PredictedProjectile p = Object.Instantiate(projectile, origin, Quaternion.LookRotation(direction));
        p.weapon = this;
        p.rootObject = rootObject;
        p.gun = gameObject;
        p.speed = launchForce;
    }
}

public class MeleeWeapon : Weapon { }

// What makes an object an item that can be picked up.
public class ItemBehaviour : NetworkBehaviour
{
    public string weaponName;
    public int camChildIndex, camChildIndexLeftHand;
    public bool isTaken;
    public GameObject rootObject;
    public PlayerPickup playerPickup;
}

public class Spawner : NetworkBehaviour
{
    public ItemBehaviour ItemBehaviour;
}

// Hands out its item: a copy under itself.
public class ItemSpawner : Spawner
{
    public GameObject itemToSpawn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        if (itemToSpawn == null) return;
        GameObject go = Object.Instantiate(itemToSpawn, transform.position, transform.rotation, transform);
        ItemBehaviour = go.GetComponent<ItemBehaviour>();
        if (FishNet.InstanceFinder.IsServer) FishNet.InstanceFinder.ServerManager.Spawn(go);
    }

    private void Start() { if (ItemBehaviour == null) Spawn(); }
}

// A fired projectile (rockets); knows its weapon.
public class PredictedProjectile : NetworkBehaviour
{
    public Weapon weapon;
    public GameObject rootObject, gun, graph;
    public LayerMask hitMask = ~(1 << GameStandIn.BodyLayer);
    public float radius = 3f, speed = 30f, friction, startGravity, gravity, passedTime;
    public bool usePhysics, useGravity;
    public AudioSource explosionAudio;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { passedTime = 0f; }

    // Flies straight on; what it meets takes the blast.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float step = speed * Time.deltaTime;
        passedTime += Time.deltaTime;
        if (Physics.Raycast(transform.position, transform.forward, out RaycastHit hit, step, hitMask)
            && (rootObject == null || !hit.transform.IsChildOf(rootObject.transform)))
        {
            PlayerHealth enemy = hit.collider.GetComponentInParent<PlayerHealth>();
            if (enemy != null && weapon != null) weapon.GiveDamage(4f, enemy, hit.collider.name);
            Destroy(gameObject);
            return;
        }
        transform.position += transform.forward * step;
        if (passedTime > 10f) Destroy(gameObject);
    }
}

public class FlashPointObject : MonoBehaviour { }
