/*
 * Runs one guest's behaviour as a small state machine. The guest picks the most urgent need that
 * has a placed provider, walks there and uses it; otherwise it wanders a random number of nav
 * nodes; finally it walks to an exit and marks itself finished for the director to remove. Routes
 * come back from the nav service as requests that complete later, so Update polls them every frame
 * and holds back arrival handling while one is outstanding. Each request stores the nav graph's
 * version, and if the version changes while the guest is travelling, it re-routes to the same
 * goal. Setup runs once, from Initialize or from Start.
 */
using UnityEngine;

namespace MeldeTia
{
    [AddComponentMenu("Cinema Empire/Character Agent")]
    public sealed class CharacterAgent : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private PathNavService nav;

        [Header("Movement")]
        [SerializeField] private float moveSpeed = 3.2f;
        [SerializeField] private float turnSpeed = 480f;

        [Header("Behaviour")]
        [Tooltip("How many path nodes the character idly visits (when no need is urgent) before heading out.")]
        [SerializeField] private Vector2Int wanderHops = new Vector2Int(3, 6);
        [Tooltip("Safety cap: a character alive this long just heads out, so it never gets stuck.")]
        [SerializeField] private float maxLifetimeSeconds = 240f;

        /// <summary>
        /// Finished is terminal: in that state Update only ticks the walker, OnArrived does
        /// nothing, and OnRouteFailed finishes again, so nothing moves the state back out.
        /// </summary>
        private enum State { GoToInteract, Interact, Wander, Leave, Finished }

        private PathWalker _walker;
        private CharacterNeeds _needs;
        private System.Random _rng;

        /// <summary>
        /// _awaiting is true from RequestRoute until PollPending collects the result. While it is
        /// set, a walker that reports arrival on its previous route is not treated as having
        /// reached the new goal.
        /// </summary>
        private PathRequest _pending;
        private bool _awaiting;
        private bool _initialized;
        /// <summary>True once the character has left and can be despawned by the director.</summary>
        public bool Finished { get; private set; }

        private State _state;
        private int _wandersLeft;
        /// <summary>
        /// Nav graph version the current route was requested against; Update compares it with
        /// nav.Version to detect graph changes.
        /// </summary>
        private int _planVersion;
        private float _lifeTimer;

        /// <summary>
        /// Last requested destination, kept so a re-route after a graph change can target the same
        /// point.
        /// </summary>
        private Vector3 _goal;
        private bool _hasGoal;

        private Interactable _target;
        private NeedDef _targetNeed;
        /// <summary>
        /// Seconds left at the current provider, counted down only in the Interact state.
        /// </summary>
        private float _interactTimer;

        /// <summary>Wires up the character; normally called by <see cref="CharacterDirector"/> right
        /// after spawning. (Safe to skip — <see cref="Start"/> self-initialises from
        /// <see cref="PathNavService.Active"/> using the instance id as the seed.)</summary>
        public void Initialize(PathNavService service, NeedCatalog needCatalog, int seed)
        {
            // Assigning nav before EnsureSetup means the director's service is used instead of the
            // PathNavService.Active fallback. Because setup then sets _initialized, Start skips
            // its own setup.
            nav = service;
            EnsureSetup(seed, needCatalog);
            Decide();
        }

        private void Start()
        {
            // Fallback for a character spawned without an explicit Initialize call.
            if (!_initialized)
            {
                // The instance id makes the fallback seed differ between characters in the same
                // scene.
                EnsureSetup(GetInstanceID(), null);
                Decide();
            }
        }

        private void EnsureSetup(int seed, NeedCatalog needCatalog)
        {
            // This guard makes setup idempotent, so a Start that runs after Initialize cannot
            // reseed the generator or reset the counters.
            if (_initialized)
            {
                return;
            }

            if (nav == null)
            {
                nav = PathNavService.Active;
            }

            // One seeded generator drives needs, wander hop count, wander targets and exit choice,
            // so a given seed repeats the same sequence of random picks.
            _rng = new System.Random(seed);

            // Speeds are copied once here; later edits to moveSpeed or turnSpeed do not reach this
            // walker.
            _walker = new PathWalker { MoveSpeed = moveSpeed, TurnSpeed = turnSpeed };

            _needs = GetComponent<CharacterNeeds>();
            if (_needs == null)
            {
                _needs = gameObject.AddComponent<CharacterNeeds>();
            }
            _needs.Initialize(needCatalog, _rng);

            // Next excludes its upper bound, hence the +1: wanderHops (3, 6) gives 3 to 6 hops.
            // The Max keeps the range valid when y < x; for example (5, 2) becomes Next(5, 6),
            // which is always 5.
            _wandersLeft = _rng.Next(wanderHops.x, Mathf.Max(wanderHops.x, wanderHops.y) + 1);
            _lifeTimer = maxLifetimeSeconds;
            _planVersion = nav != null ? nav.Version : 0;
            _initialized = true;
        }

        private void Update()
        {
            if (!_initialized)
            {
                return;
            }

            // 1) Collect an in-flight route, if it has finished.
            PollPending();

            // 2) The nav graph changed while we're headed somewhere: re-route.
            if (nav != null && nav.Version != _planVersion && _hasGoal &&
                !_awaiting && IsTravelling())
            {
                // This runs only when no request is outstanding. The new request records the
                // current version, so each graph change triggers at most one re-route.
                RequestRoute(_goal);
            }

            // 3) Behaviour.
            switch (_state)
            {
                case State.Interact:
                    _walker.Tick(transform); // settle onto the floor while using it
                    if (_target == null)
                    {
                        // Unity's null check also catches a provider destroyed mid-use; in that
                        // case the need is not satisfied.
                        Decide();
                    }
                    else
                    {
                        _interactTimer -= Time.deltaTime;
                        if (_interactTimer <= 0f)
                        {
                            if (_needs != null && _targetNeed != null)
                            {
                                // Satisfy runs once, on the frame the timer crosses zero, with the
                                // provider's RestoreAmount. The target is cleared before Decide so
                                // the next choice starts fresh.
                                _needs.Satisfy(_targetNeed, _target.RestoreAmount);
                            }
                            _target = null;
                            _targetNeed = null;
                            Decide();
                        }
                    }
                    // Returning here skips the lifetime countdown below, so time spent using a
                    // provider does not count against maxLifetimeSeconds.
                    return;

                case State.Finished:
                    _walker.Tick(transform);
                    return;

                case State.GoToInteract:
                    if (_target == null)
                    {
                        Decide();
                        return;
                    }
                    // If the walker reports true while a request is outstanding, the report is
                    // ignored, and arrival waits for the new route to be applied.
                    if (_walker.Tick(transform))
                    {
                        if (!_awaiting)
                        {
                            OnArrived();
                        }
                    }
                    break;

                case State.Wander:
                case State.Leave:
                default:
                    if (_walker.Tick(transform) && !_awaiting)
                    {
                        OnArrived();
                    }
                    break;
            }

            // The lifetime cap only counts down while travelling.
            _lifeTimer -= Time.deltaTime;
            // The Leave check stops the exit route from being restarted every frame once leaving
            // has begun. If BeginLeave finds no exit, it finishes the character instead.
            if (_lifeTimer <= 0f && _state != State.Leave)
            {
                BeginLeave();
            }
        }

        // ---- Decide / act ----------------------------------------------------------------

        private bool IsTravelling()
        {
            // Interact and Finished are excluded, so a graph change never re-routes a character
            // standing at a provider or one that is done.
            return _state == State.GoToInteract || _state == State.Wander || _state == State.Leave;
        }

        /// <summary>Pick the most urgent unmet need with a placed provider; otherwise wander; when
        /// neither is possible (nothing built yet), head to an exit.</summary>
        private void Decide()
        {
            if (nav == null)
            {
                // No nav service at all: just disappear rather than spin.
                Finish();
                return;
            }

            // Only the single most urgent need is looked up. If that need has no provider, less
            // urgent needs are not tried and the character goes on to wander.
            NeedDef need = _needs != null ? _needs.MostUrgent() : null;
            if (need != null)
            {
                Interactable provider = InteractableRegistry.FindNearest(need, transform.position);
                if (provider != null)
                {
                    _target = provider;
                    _targetNeed = need;
                    _state = State.GoToInteract;
                    RequestRoute(provider.UsePosition);
                    return;
                }
            }

            // Leaving is the remaining choice once wander hops are used up or no reachable node is
            // found.
            if (!TryWander())
            {
                BeginLeave();
            }
        }

        private bool TryWander()
        {
            // A hop is spent only when a node is actually picked and routed to.
            if (_wandersLeft <= 0 || nav == null || !nav.TryRandomReachableNode(transform.position, _rng, out Vector3 node))
            {
                return false;
            }

            _wandersLeft--;
            _state = State.Wander;
            RequestRoute(node);
            return true;
        }

        private void OnArrived()
        {
            switch (_state)
            {
                case State.GoToInteract:
                    if (_target == null)
                    {
                        Decide();
                        return;
                    }
                    _state = State.Interact;
                    // The countdown starts from the provider's UseSeconds, and Stop holds the
                    // walker at the use position.
                    _interactTimer = _target.UseSeconds;
                    FaceTarget();
                    _walker.Stop();
                    break;

                case State.Wander:
                    // Reaching a wander node re-decides, so a need that became urgent on the way
                    // takes over.
                    Decide();
                    break;

                case State.Leave:
                    Finish();
                    break;
            }
        }

        private void BeginLeave()
        {
            // The state is set before routing, so a failed exit route reaches OnRouteFailed's
            // default branch and finishes the character.
            _state = State.Leave;

            if (TryPickExitNode(out Vector3 exitNode))
            {
                RequestRoute(exitNode);
            }
            else
            {
                Finish(); // nowhere legal to exit — despawn to stay honest
            }
        }

        /// <summary>Picks a random exit spawn point and snaps it to the nearest nav node.</summary>
        private bool TryPickExitNode(out Vector3 node)
        {
            // Single-pass reservoir pick: the k-th exit replaces the choice with probability 1/k,
            // so each of n exits ends up with chance 1/n. With three exits, the first is always
            // taken (Next(1) is 0), the second replaces it half the time, and the third a third of
            // the time.
            node = default;
            if (nav == null)
            {
                return false;
            }

            var spawns = CharacterSpawnPoint.All;
            int seen = 0;
            Vector3 chosen = default;
            foreach (var s in spawns)
            {
                if (s == null || !s.IsExit)
                {
                    continue;
                }
                seen++;
                if (_rng.Next(seen) == 0)
                {
                    chosen = s.Position;
                }
            }
            // The short-circuit keeps TryNearestNode from running on the default point when no
            // exit was seen.
            return seen > 0 && nav.TryNearestNode(chosen, out node);
        }

        private void FaceTarget()
        {
            if (_target == null)
            {
                return;
            }
            Vector3 d = _target.transform.position - transform.position;
            d.y = 0f;
            // Facing is skipped when the target is within 0.01 units horizontally, where the
            // direction is too small to give LookRotation a heading.
            if (d.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
            }
        }

        private void RequestRoute(Vector3 goal)
        {
            // Every caller checks nav for null first. A request made while another is outstanding
            // replaces _pending, so the older result is never read.
            _goal = goal;
            _hasGoal = true;
            _pending = nav.RequestRoute(transform.position, goal);
            _awaiting = true;
            _planVersion = nav.Version;
        }

        private void PollPending()
        {
            if (_pending == null || !_pending.IsDone)
            {
                return;
            }

            System.Collections.Generic.List<Vector3> path = _pending.Result;
            _pending = null;
            _awaiting = false;

            // A null or empty path is handled as an unreachable goal.
            if (path == null || path.Count == 0)
            {
                OnRouteFailed();
                return;
            }

            // The route is set before the IsMoving check so that the check reflects the new route.
            _walker.SetRoute(path);
            if (!_walker.IsMoving) // already there (e.g. the nearest node is the destination)
            {
                OnArrived();
            }
        }

        private void OnRouteFailed()
        {
            switch (_state)
            {
                case State.GoToInteract:
                    _target = null; // this provider is unreachable right now (disconnected walkway)
                    _targetNeed = null;
                    // Falling back to wandering spends a hop; if no hop or node is available, the
                    // character leaves.
                    if (!TryWander())
                    {
                        BeginLeave();
                    }
                    break;

                case State.Wander:
                    BeginLeave();
                    break;

                // A failed exit route ends the character instead of retrying.
                default:
                    Finish();
                    break;
            }
        }

        private void Finish()
        {
            // CharacterDirector reads Finished and destroys the object during its next reap.
            _state = State.Finished;
            Finished = true;
        }
    }
}
