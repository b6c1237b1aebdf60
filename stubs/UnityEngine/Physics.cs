// Stand-in for the parts of Unity's physics that the plug-in reads: a Rigidbody's settings (with
// Unity's defaults: it falls, and physics moves it), and the RaycastHit type. Nothing here
// simulates them.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool useGravity = true;
        public bool isKinematic;
    }

    public struct RaycastHit
    {
    }
}
