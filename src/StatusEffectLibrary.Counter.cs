using UnityEngine;
// Imported from Prefabs/Status Effects/*. These are continuous managed VFX.
namespace Jalrotec
{
[CreateAssetMenu(menuName="C.L.A.W/Status Effects")]
public partial class StatusEffectLibrary : ScriptableObject
{
    /// <summary>
    /// Looked up by slot in ImportedStatusEffects.Tick; counter is stored but that code uses buff
    /// for both strength and counter.
    /// </summary>
    public GameObject counter;
}
}
