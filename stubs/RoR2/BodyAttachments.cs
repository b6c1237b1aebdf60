// Stand-in for the game's body attachments: a NetworkedBodyAttachment is an object fixed to a
// body (it goes when the body goes), and the JetpackController attachment of Milky Chrysalis
// keeps its wings for fifteen seconds after it is attached or its timer is reset.
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class NetworkedBodyAttachment : MonoBehaviour
    {
        public CharacterBody attachedBody { get; private set; }

        public void AttachToGameObjectAndSpawn(GameObject bodyObject, string attachedBodyChildName = null)
        {
            attachedBody = bodyObject.GetComponent<CharacterBody>();
            transform.position = bodyObject.transform.position;
            transform.parent = bodyObject.transform;
        }
    }

    public class JetpackController : MonoBehaviour
    {
        public const float duration = 15f;

        private float stopwatch;

        public static JetpackController FindJetpackController(GameObject bodyObject) => InstanceTracker.GetInstancesList<JetpackController>().FirstOrDefault(jetpack => jetpack.GetComponent<NetworkedBodyAttachment>().attachedBody is CharacterBody body && body && body.gameObject == bodyObject);

        public void ResetTimer() => stopwatch = 0f;

        private void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch >= duration)
            {
                Destroy(gameObject);
            }
        }
    }
}
