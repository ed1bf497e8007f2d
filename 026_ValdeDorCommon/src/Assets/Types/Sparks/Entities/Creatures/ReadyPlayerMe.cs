/*
 * Creature spark that makes an actor an animated humanoid avatar. It adds traits for idle
 * animation, avatar id, avatar URL and body type, and two effects: one fires animator triggers and
 * one walks the actor to a point. Setting the id or the URL resolves a .glb path under the avatars
 * folder. The spark then loads a cached file, or downloads the model and its JSON sidecar on a
 * Lifecycle coroutine, and passes the loaded object to InitializeAvatar. InitializeAvatar wraps
 * the object in the Player resource prefab and sets up the animator, the controller and the body
 * type. The Animator and CharacterController are found lazily and cached, and InitializeAvatar
 * replaces both.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI.Extensions;
using ValdeDor.Common.Utilities;
using Traits = ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using Effects = ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities.Creatures
{
    // Utilities.X here means ValdeDor.Common.Utilities, not the enclosing ...Sparks.Utilities.
    using Utilities = ValdeDor.Common.Utilities;

    public class ReadyPlayerMe : Creature
    {
        /// <summary>
        /// Idle animation index values
        /// </summary>
        private enum IdleTypes
        {
            Idle1,
            Idle2,
        }

        /// <summary>
        /// Hash of the animator's integer parameter that SetIdleIndex writes 1 or 2 into.
        /// </summary>
        private static readonly int IdleIndex = Animator.StringToHash("IdleIndex");
        
        /// <summary>
        /// Lowercased id and URL from the last accepted call. They make SetAvatarId and
        /// SetAvatarUrl return early when the same value arrives again.
        /// </summary>
        private string _lastId;
        private string _lastUrl;
        /// <summary>
        /// Static, so it is shared by every avatar spark. An id in this set has already been
        /// downloaded during this run; an id not in it is downloaded again even when a cached file
        /// exists.
        /// </summary>
        private static readonly HashSet<string> _refreshedAvatars = new();
        /// <summary>
        /// Holds the one running download. A new download stops it, and so does DeInitialize.
        /// </summary>
        private Coroutine _coroutine;

        private CharacterController _characterController;

        /// <summary>
        /// Lazily searches the actor's candidate children the first time and caches the result.
        /// InitializeAvatar overwrites the cached value with the controller found on the loaded
        /// model.
        /// </summary>
        public CharacterController CharacterController
        {
            get
            {
                if (!_characterController)
                {
                    _characterController = Actor.GetCandidateComponentInChildren<CharacterController>();
                }

                return _characterController;
            }
        }

        /// <summary>
        /// Both accessors look up the Animator lazily. With no animator the getter returns false
        /// and the setter does nothing.
        /// </summary>
        public bool ApplyRootMotion
        {
            get
            {
                if (!_animator)
                {
                    _animator = Actor.GetCandidateComponentInChildren<Animator>();
                }

                if (!_animator)
                {
                    return false;
                }
                
                return _animator.applyRootMotion;
            }
            set
            {
                if (!_animator)
                {
                    _animator = Actor.GetCandidateComponentInChildren<Animator>();
                }

                if (!_animator)
                {
                    return;
                }
                
                _animator.applyRootMotion = value;
            }
        }

        private const string urlPrefix = "https://models.readyplayer.me/";
        private const string urlSuffix = ".glb";
        Traits.TraitAnonymous<string> _traitId, _traitUrl;
        Traits.TraitAnonymous<Utilities.AvatarUtilities.BodyType> _traitBodyType;
        private Animator _animator;
        private static Avatar _loadedFemaleBodyType;
        private static Avatar _loadedMaleBodyType;
        private static readonly int isMovingPropertyId = Animator.StringToHash("IsMoving");
        private static readonly int forwardRunAnimationPropertyId = Animator.StringToHash("Forward Magnitude");

        /// <summary>
        /// Animation play and stop effects are removed when the actor has no legacy Animation
        /// component. The avatar effects and traits are then added, and an actor that already has
        /// exactly one child is set up from that child at once, without waiting for an id or URL.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            if (!Actor.GetCandidateComponentsInChildren<Animation>().Any())
            {
                RemoveEffectDefinition<Effects.EffectAnimationPlay>();
                RemoveEffectDefinition<Effects.EffectAnimationStop>();
            }

            if (IsValidRpmAvatar(Actor))
            {
                AddEffectDefinition<RpmAnimation>();
                AddEffectDefinition<WalkToPoint>();

                // Idle defaults to Idle1 and body type to Masculine. The id and URL traits are
                // kept in fields so each setter can write the other.
                AddTrait(typeof(ReadyPlayerMe), new Traits.TraitAnonymous<IdleTypes>("Idle Animation", SetIdleIndex, IdleTypes.Idle1));
                AddTrait(typeof(ReadyPlayerMe), _traitId = new Traits.TraitAnonymous<string>("RPM Avatar Id", SetAvatarId));
                AddTrait(typeof(ReadyPlayerMe), _traitUrl = new Traits.TraitAnonymous<string>("RPM Avatar URL", SetAvatarUrl));
                AddTrait(typeof(ReadyPlayerMe), _traitBodyType = new Traits.TraitAnonymous<Utilities.AvatarUtilities.BodyType>("Body Type",SetBodyType, Utilities.AvatarUtilities.BodyType.Masculine));

                if (Actor.transform.childCount == 1)
                {
                    InitializeAvatar(Actor.transform.GetChild(0).gameObject);
                }
            }
            else 
            {
                Debug.LogWarning("Encountered invalid ReadyPlayerMe avatar: " + NameInstance);
            }
        }

        /// <summary>
        /// Stops a pending download so its coroutine does not continue after teardown.
        /// </summary>
        protected override void DeInitialize()
        {
            if (_coroutine != null)
            {
                ValdeDor.Common.Utilities.Lifecycle.StopCoroutine(_coroutine);
                _coroutine = null;
            }

            base.DeInitialize();
        }

        /// <summary>
        /// Expects a normalized speed. IsMoving is set true for any nonzero value, negatives
        /// included. Unlike the other animator users it has no null check after the lookup.
        /// </summary>
        public void SetForwardRunAnimationValue(float value)
        {
            if (!_animator)
            {
                _animator = Actor.GetCandidateComponentInChildren<Animator>();
            }
                
            _animator.SetBool(isMovingPropertyId, value != 0);
            _animator.SetFloat(forwardRunAnimationPropertyId, value);
        }

        /// <summary>
        /// Maps Idle1 to 1 and Idle2 to 2 on the IdleIndex parameter. Any other value falls back to
        /// 1, and nothing happens when no Animator is found.
        /// </summary>
        private void SetIdleIndex(IdleTypes id)
        {
            if (!_animator)
            {
                _animator = Actor.GetCandidateComponentInChildren<Animator>();
            }

            if (!_animator)
            {
                return;
            }

            switch (id)
            {
                case IdleTypes.Idle1:
                    _animator.SetInteger(IdleIndex, 1);
                    break;
                case IdleTypes.Idle2:
                    _animator.SetInteger(IdleIndex, 2);
                    break;
                default:
                    _animator.SetInteger(IdleIndex, 1);
                    break;
            }
        }

        /// <summary>
        /// Null or empty ids are ignored. The id is lowercased, so "AbC" and "abc" count as the
        /// same id. It is turned into urlPrefix + id + urlSuffix, which is written to the URL
        /// trait, and the URL trait drives the loading.
        /// </summary>
        protected void SetAvatarId(string id)
        {
            if (string.IsNullOrEmpty(id))
                return;
            
            id = id.ToLower();

            if (id == _lastId)
                return;

            _lastId = id;

            string url = urlPrefix + id + urlSuffix;
                    
            _traitUrl.Value = url;
        }

        /// <summary>
        /// While deferred activation is preparing, the call is replayed with the same URL once
        /// preparation completes, so loading never starts mid-preparation.
        /// </summary>
        private void SetAvatarUrl(string url)
        {
            if(Utilities.DeferredActivation.IsPreparing)
            {
                Utilities.DeferredActivation.Current.OnCompleted(() => SetAvatarUrl(url));
                return;
            }

            if (string.IsNullOrEmpty(url))
                return;

            url = url.ToLower();

            if (url == _lastUrl)
                return;

            _lastUrl = url;

            // Removes urlPrefix and urlSuffix to recover the id. For a URL with a different host
            // only the suffix is removed, so the id can still contain slashes.
            string id = url;
            id = id.Replace(urlPrefix, "");
            id = id.Replace(urlSuffix, "");
            _traitId.Value = id;

            // The resolved path has to stay inside the avatars folder. An id holding ".." segments
            // would point elsewhere and is rejected before any file is read or written.
            string fileName = System.IO.Path.Combine(Utilities.Constants.FileLocations.Avatars, id + urlSuffix);
            if (!IsInsideAvatarsFolder(fileName))
            {
                Debug.LogWarning("Ignoring avatar URL outside the avatar folder: " + url);
                return;
            }
            var fileInfoPath = new Spark.BundledAssetInfo(Path.GetFileName(fileName), fileName, "Avatar");
            // A cached file is only trusted once this run has already downloaded the id; otherwise
            // the id is marked and downloaded fresh.
            if (File.Exists(fileInfoPath.Path) && _refreshedAvatars.Contains(id))
            {
                LoadAvatarFile(fileInfoPath);
            }
            else
            {
                if (_coroutine != null)
                {
                    ValdeDor.Common.Utilities.Lifecycle.StopCoroutine(_coroutine);
                }

                _refreshedAvatars.Add(id);
                _coroutine = ValdeDor.Common.Utilities.Lifecycle.StartCoroutine(Download(url, fileInfoPath.Path));
            }
        }

        /// <summary>
        /// Compares full paths against the avatars folder with a trailing separator added. For
        /// example, with the folder at /data/Avatars the base becomes /data/Avatars/, so
        /// /data/Avatars2/x.glb is rejected. A path such as /data/Avatars/../x.glb resolves to
        /// /data/x.glb and is rejected too. The comparison is ordinal, so it is case-sensitive.
        /// </summary>
        private static bool IsInsideAvatarsFolder(string path)
        {
            var avatars = Utilities.Constants.FileLocations.Avatars;
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(avatars) ? "." : avatars);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseDir.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.Ordinal);
        }

        /// <summary>
        /// Loads asynchronously through the shared actor file loader and continues in the callback.
        /// </summary>
        private void LoadAvatarFile(Spark.BundledAssetInfo fileInfoPath)
        {
            Loaders.Common.FileLoader<Loaders.FileTypes.ActorFileLoader, GameObject>.Instance.Load(fileInfoPath, (go) =>
            {
                // The spark may have been torn down while loading. The loaded object is then
                // destroyed, unless the loader reports it as its fallback actor.
                if (!IsValid || Actor == null)
                {
                    if (go != null && !Loaders.Common.FileLoader<Loaders.FileTypes.ActorFileLoader, GameObject>.Instance.IsFallbackActor(go))
                    {
                        ActorUtils.Destroy(go);
                    }
                    return;
                }
                
                foreach (Transform child in Actor.transform)
                {                    
                    // Clears the previous model. Object.Destroy is deferred until the end of the
                    // frame, so these children are still present while the new avatar is built
                    // below.
                    UnityEngine.Object.Destroy(child.gameObject);
                }
                

                // Looks for the JSON sidecar next to the .glb. Its "outfitGender" entry is copied
                // into Metadata before InitializeAvatar, which reads the body type from Metadata.
                string jsonName = fileInfoPath.Path.Replace(urlSuffix, ".json");
                if (System.IO.File.Exists(jsonName))
                {
                    var jsonString = System.IO.File.ReadAllText(jsonName);
                    var annotations = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, System.Object>>(jsonString);
                    Metadata.KeyVals["BodyType"] = (string)annotations["outfitGender"];
                }


                InitializeAvatar(go);
            });
        }

        /// <summary>
        /// The URL must end with urlSuffix and start with urlPrefix. When it also matches the
        /// regex, the captured alphanumeric id must be 24 or 32 characters long; a URL that does
        /// not match the regex skips the length check.
        /// </summary>
        private IEnumerator Download(string url, string fileName)
        {
            if ( !url.EndsWith( urlSuffix ) )
            {
                yield break;
            }

            if ( !url.StartsWith( urlPrefix ) )
            {
                yield break;
            }

            var regex = new Regex( @"^https?://[^/]+/([a-zA-Z0-9]+)\.glb$" );
            var match = regex.Match( url );
            if ( match.Success )
            {
                string avatarId = match.Groups[1].Value;

                if ( avatarId.Length != 24 && avatarId.Length != 32 )
                {
                    yield break;
                }
            }

            //BONFIRE-2224 CONTEXT CONFUSION!!!: AVATAR FORMAT MUST BE .GLB; caveat emptor
            var jsonUrl = url.Replace(urlSuffix, ".json");
            var jsonFileName = fileName.Replace(urlSuffix, ".json");
            using var www = UnityWebRequest.Get( url );
            using var wwwJson = UnityWebRequest.Get(jsonUrl);

            // Both requests are sent together, and the coroutine waits until both are done before
            // checking either.
            var webTasks = new UnityWebRequestAsyncOperation[2];
            webTasks[0] = www.SendWebRequest();
            webTasks[1] = wwwJson.SendWebRequest();
            yield return new WaitUntil(() => webTasks.All(t => t.isDone));

            // The model and its JSON are written and loaded only when both requests succeed. A
            // failure is logged and nothing is saved.
            if ( www.result != UnityWebRequest.Result.Success )
            {
                LogUtility.LogError( www.error, "Download" );
            }
            else
            {
                if (wwwJson.result != UnityWebRequest.Result.Success)
                {
                    LogUtility.LogError(wwwJson.error, "Download");
                }
                else
                {
                    var directory = Utilities.Constants.FileLocations.Avatars;
                    Directory.CreateDirectory(directory);
                    File.WriteAllBytes(Path.Combine(directory, fileName), www.downloadHandler.data);
                    File.WriteAllBytes(Path.Combine(directory, jsonFileName), wwwJson.downloadHandler.data);
                    var fileInfoPath = new Spark.BundledAssetInfo(Path.GetFileName(fileName), fileName, "Avatar");
                    LoadAvatarFile(fileInfoPath);
                }
            }
        }

        /// <summary>
        /// The order matters. The loaded model is parented into the Player prefab's Avatar slot,
        /// the animator is cached, and the body type trait is set last, because SetBodyType uses
        /// the cached _animator.
        /// </summary>
        private void InitializeAvatar(GameObject go)
        {
            //Note: modified to include Player prefab to spawn rather than Avatar prefab itself due to a dependency on the Player prefab (i.e. Nav Mesh)
            var playerMeshGo = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Player/Player"), Actor.transform);
            // The prefab's own controller is disabled. Movement uses the controller found on the
            // loaded model instead.
            playerMeshGo.GetCandidateComponentInChildren<CharacterController>().enabled = false;
            var avatarParentGo = playerMeshGo.transform.Find("Avatar").transform;
            //Odd pattern #1: there's an Avatar child object in the JSON prefab that must be discarded in favor of the one in the Player prefab for jump component reasons
            for (int i = avatarParentGo.childCount - 1; i >= 0; i--)
            {
                // Iterates backwards and uses DestroyImmediate, so the existing Avatar children
                // are gone before the model is added and only the new model stays in the slot.
                UnityEngine.Object.DestroyImmediate(avatarParentGo.GetChild(i).gameObject);
            }
            // worldPositionStays is false, so the model keeps its local offset relative to the
            // slot.
            go.transform.SetParent(avatarParentGo, false);
            var line = playerMeshGo.GetCandidateComponentInChildren<LineRenderer>();
            //Odd pattern #2: this can be a problem for environment readiness checkers due to deprecated pipelines
            if (line != null)
            {
                line.gameObject.SetActive(false);
            }

            var animator = playerMeshGo.GetComponent<Animator>();

            Utilities.AvatarUtilities.TrySetBodyTypeFromMetadata(animator, Metadata, out var bodyType);

            _animator = animator;
            // When the animator fires its "Grab" event the Grab bool is reset. This ends the wait
            // in RpmAnimation for the Grab clip.
            animator.gameObject.GetOrAddComponent<FireAnimatorEvent>().SetupEvent("Grab",
                () => { animator.SetBool("Grab", false); });

            _characterController = go.GetCandidateComponentInChildren<CharacterController>();

            ConfigActor(go, Metadata);

            // Rigidbodies on both the prefab and the model are removed.
            if (playerMeshGo.TryGetComponent( out Rigidbody rb ))
            {
                UnityEngine.Object.Destroy( rb );
            }
            
            if (go.TryGetComponent( out Rigidbody goRb ))
            {
                UnityEngine.Object.Destroy( goRb );
            }

            var physicsTrait = GetTrait<Traits.TraitPhysics>();
            if (physicsTrait != null && physicsTrait.Value)
            {
                physicsTrait.Value = true;
            }
            
            _traitBodyType.Value = bodyType;
        }

        private void SetBodyType(Utilities.AvatarUtilities.BodyType value)
        {
            Utilities.AvatarUtilities.SetProperBodyTypeAvatar(_animator, value);
        }
        
        /// <summary>
        /// Effect with one output. It fires the animator trigger named after the chosen clip, then
        /// raises output 0 once the animator reports the parameter false.
        /// </summary>
        [Utilities.Guid("f4f4287d-a4ed-4090-bfa8-6412b2684847")]
        [Utilities.DisplayName("Animation")]
        class RpmAnimation : Elements.Common.Effect
        {
            GameObject _actor;
            
            Animator _rpmAnimator;
            
            /// <summary>
            /// The animator is looked up once here; OnEffect retries with a plain child search if
            /// none was found.
            /// </summary>
            public RpmAnimation(Spark spark)
                : base( spark, 1, new Utilities.Param<Clips>("Clip"))
            {
                _actor = spark.Actor;
                _rpmAnimator = _actor.GetCandidateComponentInChildren<Animator>();
            }

            /// <summary>
            /// Each value's name is used directly as the animator trigger name, for example Grab
            /// becomes "Grab".
            /// </summary>
            enum Clips
            {
                Attack,
                Grab,
                Interact,
                Talking,
            }

            protected override void OnEffect( Utilities.Param[] @params, Architecture.Entities.ISpark invoker )
            {
                if (_rpmAnimator == null)
                {
                    _rpmAnimator = _actor.GetComponentInChildren<Animator>();
                    
                    if (_rpmAnimator == null)
                    {
                        return;
                    }
                }

                var animation = @params[0].GetValue<Clips>().ToString();

                // Runs on Lifecycle so the effect can wait across frames for the animation to
                // finish.
                ValdeDor.Common.Utilities.Lifecycle.StartCoroutine(SetTrigger(animation, invoker));
            }

            /// <summary>
            /// Checks the parameter each frame while it reads true. If the animator is destroyed
            /// mid-wait the coroutine ends without raising the output.
            /// </summary>
            IEnumerator SetTrigger(string triggerName, Architecture.Entities.ISpark invoker)
            {
                _rpmAnimator.SetTrigger(triggerName);
                var animationComplete = _rpmAnimator.GetBool(triggerName);
            
                while (animationComplete)
                {
                    yield return null;

                    if (_rpmAnimator == null)
                    {
                        yield break;
                    }
                    
                    animationComplete = _rpmAnimator.GetBool(triggerName);
                }
            
                InvokeOutput( invoker, 0 );
            }
            
        }
        
        public static bool IsValidRpmAvatar(GameObject actor)
        {
            return true;
        }

        /// <summary>
        /// Effect with one output. It turns and moves the avatar's CharacterController toward a
        /// point on the XZ plane each frame, and raises output 0 when within Success Distance.
        /// </summary>
        [Utilities.Guid("2532f4dc-c911-4377-8b1b-9c37e8ec0910")]
        class WalkToPoint : Elements.Common.Effect
        {
            private readonly ReadyPlayerMe spark;

            /// <summary>
            /// The Vector2 x and y stand for world x and z.
            /// </summary>
            private Vector2 TargetHorizontalPosition
            {
                get { return GetParams()[0].GetValue<Vector2>();}
                set { GetParams()[0].SetValue(value);}
            }

            private float MoveSpeed
            {
                // Clamped to at least 0.01, so zero or negative settings still give a positive
                // speed limit.
                get { return Mathf.Max(GetParams()[1].GetValue<float>(), 0.01f); }
            }

            private float YawSpeed
            {
                get { return GetParams()[2].GetValue<float>(); }
            }

            private float SuccessDistance
            {
                get { return GetParams()[3].GetValue<float>(); }
            }

            private CharacterController CharacterController
            {
                get { return spark.CharacterController; }
            }

            public WalkToPoint(ReadyPlayerMe spark)
                : base(spark, 1,
                    new Utilities.Param<Vector2>("Target Position"),
                    new Utilities.Param<float>("Move Speed", 5.0f),
                    new Utilities.Param<float>("Turn Speed", 450.0f),
                    new Utilities.Param<float>("Success Distance", .25f))
            {
                this.spark = spark;

                // Update is registered for the effect's lifetime and runs every frame; Enabled
                // keeps it idle until OnEffect starts a walk.
                ValdeDor.Common.Utilities.Lifecycle.OnUpdate(Update);
                Enabled = false;
            }

            protected override void OnEffect(Utilities.Param[] @params, Architecture.Entities.ISpark invoker)
            {
                Start();
            }

            /// <summary>
            /// Per-walk state: the smoothed yaw and its velocity, the current forward speed, the
            /// latest distance and direction to the target, and the root-motion setting to restore
            /// on Stop.
            /// </summary>
            private float currentYaw;
            private float currentYawSpeed;
            private float currentMoveSpeed;
            private float distance;
            private Vector2 direction;
            private bool applyRootMotion;

            /// <summary>
            /// Enables the controller, saves the animator's root-motion setting and turns root
            /// motion off so animation does not move the body while SimpleMove does. Stop restores
            /// it.
            /// </summary>
            private void Start()
            {
                currentYaw = CharacterController.transform.rotation.eulerAngles.y;
                
                Enabled = true;
                CharacterController.enabled = true;
                GetDistanceAndDirectionToTarget();

                applyRootMotion = spark.ApplyRootMotion;
                spark.ApplyRootMotion = false;
            }

            private void Stop()
            {
                currentMoveSpeed = 0.0f;
                
                Enabled = false;
                CharacterController.enabled = false;
                spark.SetForwardRunAnimationValue(0);
                spark.ApplyRootMotion = applyRootMotion;
            }

            /// <summary>
            /// Order per frame: turn, move, copy the controller's pose to the actor root, then
            /// measure again. The animator receives currentMoveSpeed divided by 5; for example 2.5
            /// units per second gives 0.5.
            /// </summary>
            private void Update()
            {
                if (!Enabled) return;
                
                Turn();
                Move();
                ApplyToRoot();

                GetDistanceAndDirectionToTarget();
                spark.SetForwardRunAnimationValue(currentMoveSpeed / 5.0f);

                // With the default Success Distance of 0.25, the walk stops once the horizontal
                // gap is at most 0.25.
                if (distance <= SuccessDistance)
                {
                    Stop();
                    InvokeOutput(spark, 0);
                }
            }

            private void GetDistanceAndDirectionToTarget()
            {
                var currentPosition3 = CharacterController.transform.position;
                var currentPosition = new Vector2(currentPosition3.x, currentPosition3.z);

                var delta = TargetHorizontalPosition - currentPosition;
                distance = delta.magnitude;
                // Guards against division by zero: when the avatar is on the target the direction
                // is zero, not NaN.
                direction = distance > 0 ? delta / distance : Vector2.zero;
            }

            private const float moveSmoothTime = 0.2f;
            private const float yawSmoothTime = 0.2f;

            private void Turn()
            {
                // Converts the XZ direction to a Unity yaw, where 0 faces +z. Direction (0,1)
                // gives -(90)+90 = 0, and (1,0) gives -(0)+90 = 90, facing +x.
                var forwardDegrees = -(Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg) + 90.0f;
                
                // Eases toward the target yaw over about 0.2 s. The turn rate is capped by Turn
                // Speed in degrees per second, 450 by default.
                currentYaw = Mathf.SmoothDampAngle(currentYaw, forwardDegrees, ref currentYawSpeed, yawSmoothTime, YawSpeed);

                CharacterController.transform.rotation = Quaternion.Euler(0, currentYaw, 0);
            }

            private void Move()
            {
                // Only the velocity is used; the returned position is discarded. Closing a gap of
                // -distance toward 0 gives a positive speed that eases down as distance shrinks
                // and is capped at Move Speed.
                Mathf.SmoothDamp(-distance, 0, ref currentMoveSpeed, moveSmoothTime, MoveSpeed);
                CharacterController.SimpleMove(CharacterController.transform.forward * currentMoveSpeed);
            }

            private const float MaxMoveSpeed = 5f;

            /// <summary>
            /// Moves the actor root to the controller's world pose, then resets the controller's
            /// local pose. This is valid when the controller's parent is the root, so the whole
            /// actor moves with it and the offset does not build up.
            /// </summary>
            private void ApplyToRoot()
            {
                var cT = CharacterController.transform;
                spark.Actor.transform.SetPositionAndRotation(cT.position, cT.rotation);
                cT.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            }
        }
    }
}
