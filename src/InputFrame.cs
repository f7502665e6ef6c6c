using UnityEngine;

namespace Jalrotec
{
    /// <summary>
    /// Holds one frame of player input: a movement vector plus action flags.
    /// </summary>
    public struct InputFrame
    {
        public Vector3 Move; public bool Light,Heavy,HeavyHeld,Dash,Block,Skill1,Skill1Held,Skill2,Skill3,Ultimate,Lock,Interact,Potion,Pause;
    }
}
