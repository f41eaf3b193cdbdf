/*
 * Plain data for one weapon: its identity, type and variant, text, the state factories for primary
 * and alt fire, and which charge pools they draw on.
 */
namespace ROUK.Weapons;

public class WeaponDef
{
    public int index;
    public string id;
    public WeaponType type;
    public WeaponVariant variant;
    public string name;
    public string description;
    public string altName;
    public string altDescription;
    public System.Func<EntityStates.EntityState> primaryState;
    public System.Func<EntityStates.EntityState> altState;
    /// <summary>
    /// With no alt pool the alt skill has one stock and no recharge.
    /// </summary>
    public WeaponCharges.Pool? altPool;
    public WeaponCharges.Pool? primaryPool;
    /// <summary>
    /// Tokens derive from id: id "abc" gives ROUK_WEAPON_ABC_NAME; id must be set.
    /// </summary>
    public string nameToken => "ROUK_WEAPON_" + id.ToUpperInvariant() + "_NAME";
    public string descToken => "ROUK_WEAPON_" + id.ToUpperInvariant() + "_DESC";
    public string altNameToken => "ROUK_WEAPON_" + id.ToUpperInvariant() + "_ALT_NAME";
    public string altDescToken => "ROUK_WEAPON_" + id.ToUpperInvariant() + "_ALT_DESC";
    public float? altCost;
    public UnityEngine.Sprite icon;
    public UnityEngine.Sprite altIcon;
    /// <summary>
    /// Colour indexed by variant.
    /// </summary>
    public UnityEngine.Color color => Visuals.V1WeaponScreens.variantColors[(int)variant];
}
