// Stand-in for the game's character movement: CharacterMotor moves its body by its velocity,
// pulls it down to the floor at y = 0 and tells GlobalEventManager of each landing; it jumps when
// the body's InputBankTest asks, and once more in the air for each Feather.
using UnityEngine;

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        public const float gravity = 20f;
        private const float JumpSpeed = 12f;

        public struct HitGroundInfo
        {
            public Vector3 velocity;
            public Vector3 position;
        }

        public Vector3 velocity;
        public bool isFlying;
        private int jumpCount;
        private CharacterBody body;
        private InputBankTest inputBank;

        // The example is the server and hosts every client, so it moves every body.
        public bool hasEffectiveAuthority => true;

        public bool isGrounded => transform.position.y <= 0f && velocity.y <= 0f;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            inputBank = GetComponent<InputBankTest>();
        }

        private void FixedUpdate()
        {
            if (inputBank.jump.down)
            {
                inputBank.jump.down = false;
                if (isGrounded || jumpCount <= (body.inventory ? body.inventory.GetItemCountEffective(RoR2Content.Items.Feather) : 0))
                {
                    velocity.y = JumpSpeed;
                    jumpCount++;
                }
            }
            if (isGrounded)
            {
                velocity = Vector3.zero;
                jumpCount = 0;
                return;
            }
            velocity += Vector3.down * gravity * Time.fixedDeltaTime;
            Vector3 position = transform.position + velocity * Time.fixedDeltaTime;
            if (position.y > 0f)
            {
                transform.position = position;
                return;
            }
            transform.position = new Vector3(position.x, 0f, position.z);
            var hitGroundInfo = new HitGroundInfo { velocity = velocity, position = transform.position };
            velocity = Vector3.zero;
            GlobalEventManager.instance.OnCharacterHitGroundServer(body, hitGroundInfo);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
        }

        public ButtonState jump;
    }
}
