using UnityEngine;
using UnityEngine.InputSystem;

namespace Assets.Project.Core.Settings.InputSystem
{
    /// <summary>
    /// The hero's input state, fed by the PlayerInput on the same object ("send messages") from
    /// the "Player" map. Movement code reads the fields and clears the one-shot presses (jump,
    /// crouch, roll) when it consumes them; sprint follows the button while it is held.
    /// </summary>
    public class GameAssetsInputs : MonoBehaviour
    {
        [Header("Character Input Values")]
        public Vector2 move;
        public Vector2 look;
        public bool jump;
        public bool sprint;
        public bool crouch;
        public bool roll;

        [Header("Movement Settings")]
        public bool analogMovement;

        public void OnMove(InputValue value) => move = value.Get<Vector2>();

        public void OnLook(InputValue value) => look = value.Get<Vector2>();

        public void OnJump(InputValue value) => jump = value.isPressed;

        public void OnSprint(InputValue value) => sprint = value.isPressed;

        public void OnCrouch(InputValue value) => crouch = value.isPressed;

        public void OnRoll(InputValue value) => roll = value.isPressed;
    }
}
