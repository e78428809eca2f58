using System;

/// <summary>One gun's stats, as the shop, the loot and the weapon build them.</summary>
[Serializable]
public class SunstoneWeaponProfile
{
    public string weaponName;
    public int damage;
    public int magazineSize;
    public int reserveAmmo;
    public int cashPrice;
    public float fireRate;
    public float range;
    public float reloadTime;
    public float recoilKick;
    public float spreadDegrees;
    public float projectileSpeed;
    public float projectileGravity;
    public float splashRadius;
    public bool isProjectile;
}
