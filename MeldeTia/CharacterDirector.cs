/*
 * Spawns guests at entry spawn points on a random timer while the nav service is ready, caps how
 * many are alive, and destroys each guest once its agent reports Finished. Each guest is snapped
 * to the nearest nav node and given an agent seeded from this director's instance id plus a
 * running counter; need bars are added when enabled. If no entry point exists at Start, one is
 * created at the game-area gate. The live list is the only record of spawned guests and is pruned
 * every frame before spawning is considered.
 */
using System.Collections.Generic;
using MeldeTia.GameArea;
using MeldeTia.Terrain;
using UnityEngine;

namespace MeldeTia
{
    [AddComponentMenu("Cinema Empire/Character Director")]
    public sealed class CharacterDirector : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Walkway navigation the guests route on. Found automatically if left empty.")]
        [SerializeField] private PathNavService nav;
        [Tooltip("Optional guest prefab (needs no components — a CharacterAgent is added). Empty = a capsule.")]
        [SerializeField] private GameObject characterPrefab;
        [Tooltip("The set of needs each spawned character tracks (food, drink, …). Leave empty for no needs (they'll just wander and leave).")]
        [SerializeField] private NeedCatalog needCatalog;

        [Header("Population")]
        [Tooltip("Most guests alive at once.")]
        [SerializeField] private int maxPopulation = 20;
        /// <summary>
        /// Either order of x and y works, because NextInterval sorts them.
        /// </summary>
        [Tooltip("Seconds between spawns (a random value in this range each time).")]
        [SerializeField] private Vector2 spawnInterval = new Vector2(1.5f, 4f);
        [Tooltip("Show a little stack of need bars floating above each character.")]
        [SerializeField] private bool showNeedBars = true;
        [Tooltip("Spawn guests automatically. Turn off to keep the system idle (e.g. before the park opens).")]
        [SerializeField] private bool spawning = true;

        [Header("Gate fallback")]
        [Tooltip("If no spawn points are placed, create one Entry+Exit point at the game-area gate.")]
        [SerializeField] private bool seedGateSpawnPoint = true;

        /// <summary>
        /// Guests spawned by this director and not yet removed; maxPopulation limits its Count.
        /// </summary>
        private readonly List<CharacterAgent> _live = new List<CharacterAgent>();
        private float _spawnTimer;
        /// <summary>
        /// Increments once per spawned guest, giving each one a distinct name and seed.
        /// </summary>
        private int _seedCounter;

        private void Start()
        {
            if (nav == null)
            {
                nav = Object.FindFirstObjectByType<PathNavService>();
            }

            // Spawn points register in OnEnable, so this only sees points already enabled. The
            // seeded point keeps the component's default role, Both, so it serves as both entry
            // and exit.
            if (seedGateSpawnPoint && !AnyEntry())
            {
                SeedGateSpawnPoint();
            }

            _spawnTimer = NextInterval();
        }

        private void Update()
        {
            // Reaping runs before the early returns, so finished guests are removed even while
            // spawning is off or nav is not ready.
            ReapFinished();

            if (!spawning || nav == null || !nav.Ready)
            {
                return;
            }

            _spawnTimer -= Time.deltaTime;
            if (_spawnTimer > 0f)
            {
                return;
            }

            // A new interval is drawn even when the population is full, so after a slot frees up,
            // the next spawn waits for the current interval to run out.
            _spawnTimer = NextInterval();
            // The Max makes a negative maxPopulation behave as zero.
            if (_live.Count < Mathf.Max(0, maxPopulation))
            {
                Spawn();
            }
        }

        private void Spawn()
        {
            if (!TryPickEntry(out Vector3 entry))
            {
                return;
            }
            // If there is no entry or no nearby node, this attempt is dropped; the timer has
            // already restarted.
            if (!nav.TryNearestNode(entry, out Vector3 spawnPos))
            {
                return;
            }

            GameObject go = characterPrefab != null
                ? Object.Instantiate(characterPrefab, spawnPos, Quaternion.identity)
                : BuildPlaceholder(spawnPos);
            go.name = $"Guest_{_seedCounter}";

            CharacterAgent agent = go.GetComponent<CharacterAgent>();
            if (agent == null) agent = go.AddComponent<CharacterAgent>();
            // Initialize runs before the agent's Start, so the agent skips its fallback setup. The
            // seed uses unchecked int arithmetic, so overflow wraps instead of throwing. The
            // counter is incremented only after the name and the seed have both read it, so
            // Guest_0 is seeded with counter value 0.
            agent.Initialize(nav, needCatalog, GetInstanceID() * 73856093 + _seedCounter++);

            if (showNeedBars && go.GetComponent<CharacterNeedBars>() == null)
            {
                go.AddComponent<CharacterNeedBars>();
            }

            _live.Add(agent);
        }

        private void ReapFinished()
        {
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                CharacterAgent a = _live[i];
                // Iterating in reverse keeps RemoveAt from skipping entries. A null entry is a
                // guest destroyed elsewhere and is dropped without another Destroy.
                if (a == null)
                {
                    _live.RemoveAt(i);
                    continue;
                }
                if (a.Finished)
                {
                    _live.RemoveAt(i);
                    Object.Destroy(a.gameObject);
                }
            }
        }

        private static GameObject BuildPlaceholder(Vector3 pos)
        {
            GameObject go = new GameObject("Guest");
            go.transform.position = pos;

            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.transform.SetParent(go.transform, false);
            // The Capsule primitive is 2 units tall, so raising it 1 unit puts its base at the
            // root, which sits on a nav node. The x/z scale narrows its radius to 0.25.
            body.transform.localPosition = new Vector3(0f, 1f, 0f);
            body.transform.localScale = new Vector3(0.5f, 1f, 0.5f);
            Collider c = body.GetComponent<Collider>();
            if (c != null)
            {
                // Removing the primitive's collider leaves the body with no physics or raycast
                // hits. Destroy takes effect at the end of the frame.
                Object.Destroy(c);
            }

            return go;
        }

        private bool TryPickEntry(out Vector3 point)
        {
            point = default;
            var spawns = CharacterSpawnPoint.All;
            int count = 0;
            foreach (var s in spawns)
            {
                if (s == null || !s.IsEntry)
                {
                    continue;
                }
                count++;
                // The integer Random.Range excludes its upper bound, so this is a 1/count chance.
                // It is the same reservoir pick as the agent's exit choice, giving each entry an
                // equal share.
                if (Random.Range(0, count) == 0)
                {
                    point = s.Position;
                }
            }
            return count > 0;
        }

        private static bool AnyEntry()
        {
            foreach (var s in CharacterSpawnPoint.All)
            {
                if (s != null && s.IsEntry)
                {
                    return true;
                }
            }
            return false;
        }

        private void SeedGateSpawnPoint()
        {
            GameAreaSystem sys = GameAreaSystem.Active;
            if (sys == null)
            {
                return;
            }

            // Gate sits just inside the owned bounds' max-X edge, at the entrance's Z.
            float x, z, minX, minZ, maxX, maxZ;
            if (sys.TryGetOwnedBounds(out minX, out minZ, out maxX, out maxZ))
            {
                x = maxX - 1f;
                // An EntranceCenterZ of about zero is treated as unset and replaced by Center.y,
                // used here as the Z coordinate. The result is clamped 1 unit inside the bounds;
                // for example, bounds Z 0 to 40 with an entrance Z of 50 gives z = 39.
                z = Mathf.Clamp(Mathf.Approximately(sys.EntranceCenterZ, 0f)
                        ? sys.Center.y
                        : sys.EntranceCenterZ,
                    minZ + 1f, maxZ - 1f);
            }
            else
            {
                // Without owned bounds, the system's overall MaxX and center are used.
                x = sys.MaxX - 1f;
                z = sys.Center.y;
            }

            float y = TerrainController.Active != null
                ? TerrainController.Active.SampleHeight(x, z)
                : sys.DrawHeight;

            GameObject go = new GameObject("GuestSpawn_Gate");
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(x, y, z);
            // Adding the component enables it immediately, so it registers in
            // CharacterSpawnPoint.All before the first spawn.
            go.AddComponent<CharacterSpawnPoint>();
        }

        private float NextInterval()
        {
            // Sorting lets spawnInterval be given in either order; the float Random.Range includes
            // both ends.
            return Random.Range(Mathf.Min(spawnInterval.x, spawnInterval.y),
                                Mathf.Max(spawnInterval.x, spawnInterval.y));
        }
    }
}
