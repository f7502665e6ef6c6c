/*
 * Samples keyboard, mouse and an XInput controller and merges them into one InputFrame of movement
 * and action flags. Keyboard values are read first; controller values are OR-ed on top and its
 * stick is added to the movement, which is then clamped. Pad presses are found by comparing
 * against the button mask and trigger value kept from the previous call, so Read is meant to run
 * once per frame. UsingPad, Confirm, SkipHeld and Look are side outputs refreshed on each call.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace Jalrotec
{
    public class GameInput
    {
        /// <summary>
        /// Returns 0 when a controller answers in the given slot; the two structs below mirror the
        /// native layout in field order.
        /// </summary>
        [DllImport("xinput1_4.dll")] static extern uint XInputGetState(uint index, out State state);
        [StructLayout(LayoutKind.Sequential)]
        private struct State
        {
            public uint packet;
            public Pad pad;
        }
        [StructLayout(LayoutKind.Sequential)] private struct Pad
        {
            public ushort buttons;
            public byte lt, rt;
            public short lx, ly, rx, ry;
        }
        private const ushort PadDpadUp = 0x0001;
        private const ushort PadStart = 0x0010;
        private const ushort PadRightThumb = 0x0080;
        private const ushort PadLeftShoulder = 0x0100;
        private const ushort PadRightShoulder = 0x0200;
        private const ushort PadA = 0x1000;
        private const ushort PadB = 0x2000;
        private const ushort PadX = 0x4000;
        private const ushort PadY = 0x8000;
        /// <summary>
        /// Button word and right trigger from the last Read, used to find press edges.
        /// </summary>
        private ushort previous;
        private byte prevRT;
        private uint padSlot;

        public bool UsingPad { get; private set; }
        public bool PadConnected { get; private set; }
        public bool SkipHeld { get; private set; }
        public bool Confirm { get; private set; }
        public float Look { get; private set; }

        // The keyboard is read through the legacy input API; the controller is read
        // through the native XInput API when it is available.
        public InputFrame Read()
        {
            InputFrame f = new InputFrame();
            f.Move = new Vector3(
                (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                0,
                (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
            f.Light = Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.J);
            f.Heavy = Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.K);
            f.HeavyHeld = Input.GetMouseButton(1) || Input.GetKey(KeyCode.K);
            f.Dash = Input.GetKeyDown(KeyCode.Space);
            f.Block = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            f.Skill1 = Input.GetKeyDown(KeyCode.Q);
            f.Skill2 = Input.GetKeyDown(KeyCode.E);
            f.Skill3 = Input.GetKeyDown(KeyCode.R);
            f.Skill1Held = Input.GetKey(KeyCode.Q);
            f.Ultimate = Input.GetKeyDown(KeyCode.F);
            f.Lock = Input.GetMouseButtonDown(2) || Input.GetKeyDown(KeyCode.Tab);
            f.Potion = Input.GetKeyDown(KeyCode.C);
            f.Interact = Input.GetKeyDown(KeyCode.T);
            f.Pause = Input.GetKeyDown(KeyCode.Escape);
            Confirm = Input.GetKeyDown(KeyCode.Return);
            SkipHeld = Input.GetKey(KeyCode.Escape);
            Look = Input.GetAxisRaw("Mouse X");
            // Any keyboard or mouse activity hands control back to the keyboard, but a mouse sweep
            // must pass 0.4 so slight jitter does not switch it.
            if (f.Move.sqrMagnitude > 0f || Input.anyKeyDown || Mathf.Abs(Look) > .4f) UsingPad = false;

            State s = default(State);
            try
            {
                // The last working slot is polled first, and slots 0 to 3 are scanned only when it
                // fails. A new slot clears the saved state, so buttons already held on it count as
                // fresh presses. If the native call throws, that is treated as no pad.
                PadConnected = XInputGetState(padSlot, out s) == 0;
                if (!PadConnected)
                    for (uint i = 0; i < 4; i++)
                        if (XInputGetState(i, out s) == 0) { padSlot = i; previous = 0; prevRT = 0; PadConnected = true; break; }
            }
            catch { PadConnected = false; }
            if (PadConnected)
            {
                // press keeps only bits that are down now but were up last call, e.g. previous
                // 0x1000 (A) and buttons 0x5000 give press 0x4000 (X).
                Pad p = s.pad; ushort press = (ushort)(p.buttons & ~previous);
                Vector3 stick = new Vector3(Axis(p.lx), 0, Axis(p.ly));
                // Pad activity is tested after keyboard activity, so when both happen in one frame
                // the pad wins.
                if (stick.sqrMagnitude > .01f || press != 0 || p.rt > 30 || Mathf.Abs(Axis(p.rx)) > .2f) UsingPad = true;
                // The left shoulder turns the face buttons into skills (Q/E/R on keyboard).
                bool pad_skill_mode = (p.buttons & PadLeftShoulder) != 0;
                f.Move += stick;
                f.Light |= !pad_skill_mode && (press & PadX) != 0;
                f.Heavy |= !pad_skill_mode && (press & PadY) != 0;
                f.HeavyHeld |= !pad_skill_mode && (p.buttons & PadY) != 0;
                f.Dash |= !pad_skill_mode && (press & PadA) != 0;
                f.Block |= (p.buttons & PadRightShoulder) != 0;
                f.Skill1 |= pad_skill_mode && (press & PadX) != 0;
                f.Skill2 |= pad_skill_mode && (press & PadY) != 0;
                f.Skill3 |= pad_skill_mode && (press & PadA) != 0;
                f.Skill1Held |= pad_skill_mode && (p.buttons & PadX) != 0;
                // Fires once as the trigger crosses 100: prevRT 90 with rt 140 fires, but holding
                // 140 on the next call does not.
                f.Ultimate |= p.rt > 100 && prevRT <= 100;
                f.Lock |= (press & PadRightThumb) != 0;
                f.Potion |= (press & PadDpadUp) != 0;
                f.Interact |= (press & PadB) != 0;
                f.Pause |= (press & PadStart) != 0;
                Confirm |= (press & PadA) != 0;
                SkipHeld |= (p.buttons & PadStart) != 0;
                // Right stick sets the camera yaw rate.
                if (UsingPad) Look = Axis(p.rx) * 3f;
                previous = p.buttons; prevRT = p.rt;
            }
            else { previous = 0; prevRT = 0; UsingPad = false; }
            // Combined keyboard and stick movement is clamped to unit length.
            f.Move = Vector3.ClampMagnitude(f.Move, 1);
            return f;
        }
        /// <summary>
        /// Applies a 0.2 dead zone to a raw stick value and rescales the rest to 0..1. For example,
        /// 16384 gives n about 0.5 and returns (0.5 - 0.2) / 0.8 = 0.375, while 6000 (about 0.18)
        /// returns 0.
        /// </summary>
        private static float Axis(short v)
        {
            float n = v / 32767f;
            return Mathf.Abs(n) < .2f ? 0 : Mathf.Sign(n) * (Mathf.Abs(n) - .2f) / .8f;
        }
    }
}
