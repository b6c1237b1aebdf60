namespace RandomEvents { public class EventDroneEscort { public class EscortDrone : UnityEngine.MonoBehaviour { } } }
