using UnityEngine;

/// <summary>
/// The player's health and armour. Armour takes part of each hit; damage and death are reported to
/// the match manager. Without a round manager (autoRespawn on) the player comes back by itself.
/// </summary>
public sealed class SunstonePlayerHealth : MonoBehaviour
{
    [Header("Health")]
    public int maxHealth = 100;
    public int maxArmor = 100;
    /// <summary>Share of each hit that armour takes while it lasts.</summary>
    public float armorAbsorption = 0.5f;
    public float damageFlashSeconds = 0.6f;

    [Header("Respawn")]
    public bool autoRespawn = true;
    public float respawnDelay = 3f;

    public int Health { get; private set; }
    public int Armor { get; private set; }
    public bool IsAlive => Health > 0;
    public float Health01 => maxHealth > 0 ? (float)Health / maxHealth : 0f;
    public float Armor01 => maxArmor > 0 ? (float)Armor / maxArmor : 0f;
    /// <summary>Seconds left of the HUD's red flash.</summary>
    public float DamageFlashTime { get; private set; }

    private SunstoneMatchManager matchManager;
    private Vector3 spawnPosition;
    private Quaternion spawnRotation;

    private void Awake()
    {
        Health = maxHealth;
        spawnPosition = transform.position;
        spawnRotation = transform.rotation;
    }

    private void Start()
    {
        matchManager = FindAnyObjectByType<SunstoneMatchManager>();
    }

    private void Update()
    {
        DamageFlashTime = Mathf.Max(0f, DamageFlashTime - Time.deltaTime);
    }

    public void ApplyDamage(int amount, Vector3 point, GameObject source)
    {
        if (!IsAlive || amount <= 0)
        {
            return;
        }

        int absorbed = Mathf.Min(Armor, Mathf.RoundToInt(amount * armorAbsorption));
        Armor -= absorbed;
        Health = Mathf.Max(0, Health - (amount - absorbed));
        DamageFlashTime = damageFlashSeconds;
        matchManager?.RegisterPlayerDamaged(amount);
        SunstoneAudio.Play2D("player_hurt", 0.8f, 1f);

        if (Health == 0)
        {
            matchManager?.RegisterPlayerDeath();
            if (autoRespawn)
            {
                Invoke(nameof(Respawn), respawnDelay);
            }
        }
    }

    public void Heal(int amount)
    {
        if (IsAlive)
        {
            Health = Mathf.Clamp(Health + amount, 0, maxHealth);
        }
    }

    public void AddArmor(int amount)
    {
        Armor = Mathf.Clamp(Armor + amount, 0, maxArmor);
    }

    /// <summary>Back to full health at the spawn point.</summary>
    public void Respawn()
    {
        CancelInvoke(nameof(Respawn));
        Health = maxHealth;
        DamageFlashTime = 0f;
        // The controller keeps its own position while enabled, so it is switched off for the move.
        CharacterController controller = GetComponent<CharacterController>();
        if (controller != null) controller.enabled = false;
        transform.SetPositionAndRotation(spawnPosition, spawnRotation);
        if (controller != null) controller.enabled = true;
    }
}
