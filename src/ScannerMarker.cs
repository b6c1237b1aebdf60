/*
 * Sinks a networked pressure plate one meter below a spot and spawns small-radius chest scanners
 * at it. Preload starts the shared asynchronous prefab load. Show waits for that load, replaces
 * any existing plate and scans at once. The owner must call Update regularly to rescan, and Hide
 * destroys the plate, which stops rescans. Plates and scanners are spawned through
 * NetworkServer.Spawn.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    // Marks a spot with a pressure plate and keeps it visible with repeated chest scans.
    public class ScannerMarker
    {
        const float ScanRadius = 3f;
        const float RevealDuration = 10f;

        const float PlateDepth = 1f;
        
        /// <summary>
        /// Shared by all markers. It is loaded only once, because the handle stays valid after the
        /// first Preload.
        /// </summary>
        static AsyncOperationHandle<GameObject> PlatePrefab;
        
        GameObject plate;
        public static void Preload()
        {
            if (!PlatePrefab.IsValid())
            {
                PlatePrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/goolake/GLPressurePlate.prefab");
            }
        }
        
        public void Show(Vector3 position)
        {
            Hide();
            
            // Preload must have run before this. If the load is still in progress, this blocks
            // until it completes.
            GameObject prefab = PlatePrefab.WaitForCompletion();
            if (!Helper.CanSpawnOnClients(prefab))
            {
                return;
            }
            
            plate = Object.Instantiate(prefab, position + Vector3.down * PlateDepth, Quaternion.identity);
            NetworkServer.Spawn(plate);
            Scan();
        }
        
        public void Hide()
        {
            if (plate != null)
            {
                Object.Destroy(plate);
            }
            plate = null;
        }
        
        float rescanTimer;
        
        // Rescans before the reveals run out.
        public void Update()
        {
            if (plate == null)
            {
                return;
            }
            
            // Counts down by fixedDeltaTime whatever the caller's rate, so the timing assumes one
            // Update per fixed step.
            rescanTimer -= Time.fixedDeltaTime;
            if (rescanTimer <= 0f)
            {
                Scan();
            }
        }
        
        void Scan()
        {
            // A 10 s reveal minus 0.5 gives a scan every 9.5 s, so each new reveal starts before
            // the previous one ends.
            rescanTimer = RevealDuration - 0.5f;
            
            GameObject scanner = Object.Instantiate(
                LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/ChestScanner"),
                plate.transform.position,
                Quaternion.identity);
            if (scanner.TryGetComponent(out ChestRevealer revealer))
            {
                revealer.Networkradius = ScanRadius;
            }
            NetworkServer.Spawn(scanner);
        }
    }
}
