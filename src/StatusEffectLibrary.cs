/*
 * A ScriptableObject asset holding four named effect prefabs and an array.
 */
using UnityEngine;

namespace Jalrotec
{
    public sealed partial class StatusEffectLibrary : ScriptableObject
    {
        public GameObject poison,stun,buff,heal;public GameObject[] all;
    }
}
