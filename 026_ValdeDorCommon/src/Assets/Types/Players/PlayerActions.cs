/*
 * Turns player input into animator parameters and grab, interact and attack events. The
 * constructor wraps the animator's controller in an AnimatorOverrideController so the Attack, Grab
 * and Interact clips can be swapped. It also registers OnGrabExtended as the animator event named
 * Grab. In single-animation mode a grab only starts the animation, and the target is chosen when
 * that event fires. Otherwise the raycast happens at once. Targets come from Raycast, which tries
 * a camera ray, a ray from the player, then two boxcasts. _lastGrab and _lastInteract hold the
 * current targets, and every on/off method checks and updates them.
 */
using System;
using System.Linq;
using UnityEngine.UI.Extensions;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using UnityEngine;
using Component = UnityEngine.Component;

namespace ValdeDor.Common.Assets.Types.Players;

public class PlayerActions
{
	/// <summary>
	/// Static, so it is shared by every PlayerActions instance. DoCrouch only raises it.
	/// </summary>
	public static Action<bool> OnCrouch;

	/// <summary>
	/// These strings serve both as animator parameter names and as clip-name keys for the override
	/// controller indexer.
	/// </summary>
	private const string _actionNameAttack      = "Attack";
	private const string _actionNameGrab        = "Grab";
	private const string _actionNameGrabActive  = "GrabActive";
	private const string _actionNameInteract    = "Interact";
	/// <summary>
	/// While false, DoGrabOff refuses to drop. ForceGrabOn, ReleaseHeldTarget and
	/// DoGrabOff(Transform) set it back to true.
	/// </summary>
	public       bool   AllowDrop              = true;
	/// <summary>
	/// When true, grabbing is driven by the Grab trigger, the GrabActive bool and the animator
	/// event. When false, it uses an immediate raycast.
	/// </summary>
	private      bool   _useSingleGrabAnimation = true;

	private readonly Animator                _animator;
	private readonly AnimatorOverrideController _animOverrideController;
	/// <summary>
	/// Lifts the fallback ray origin 0.75 units above the body pivot.
	/// </summary>
	private readonly Vector3           _rayPlayerOffset = new Vector3(0f, 0.75f, 0f);
	/// <summary>
	/// Resolved lazily from Camera.main on the first Raycast, then cached.
	/// </summary>
	private          Transform         _rayCamera;
	private readonly Transform         _rayPlayer;
	/// <summary>
	/// Non-null means something is held, and DoGrabOn refuses to start another grab.
	/// </summary>
	private          Transform         _lastGrab;
	private          Transform         _lastInteract;

	public event EventHandler              OnAttack;
	public event EventHandler<Transform> OnGrabOn;
	public event EventHandler<Transform> OnGrabOff;
	public event EventHandler<Transform> OnInteractOn;
	public event EventHandler<Transform> OnInteractOff;

	/// <summary>
	/// Reads or replaces the clip in the Attack slot of the override controller. The other Anim
	/// properties work the same way.
	/// </summary>
	public AnimationClip AnimAttack
	{
		get => _animOverrideController[_actionNameAttack];
		set => _animOverrideController[_actionNameAttack] = value;
	}

	public AnimationClip AnimGrab
	{
		get => _animOverrideController[_actionNameGrab];
		set => _animOverrideController[_actionNameGrab] = value;
	}

	public AnimationClip AnimInteract
	{
		get => _animOverrideController[_actionNameInteract];
		set => _animOverrideController[_actionNameInteract] = value;
	}
    
	public static bool IsGrabbable(RaycastHit hit)
	{
		return IsGrabbable(hit.transform);
	}

	/// <summary>
	/// Walks up the hierarchy to a SparkRef. Returns true only when its spark has a TraitGrabbable
	/// whose Value is true; a null component or a missing SparkRef gives false.
	/// </summary>
	public static bool IsGrabbable(Component transform)
	{
		if(transform == null)
		{
			return false;
		}
		else
		{
			var s = transform.GetComponentInParent<SparkRef>();
			if(s != null)
			{
				var traitGrabbable = s.Spark.GetTrait<TraitGrabbable>();
				return traitGrabbable?.Value == true;
			}
			return false;
		}
	}

	public static bool IsInteractable(RaycastHit hit)
	{
		return IsInteractable(hit.transform);
	}

	/// <summary>
	/// Same rule as IsGrabbable, but using TraitInteractable.
	/// </summary>
	public static bool IsInteractable(Component transform)
	{
		if(transform == null)
		{
			return false;
		}
		else
		{
			var s = transform.GetComponentInParent<SparkRef>();
			if(s != null)
			{
				var traitInteractable = s.Spark.GetTrait<TraitInteractable>();
				return traitInteractable?.Value == true;
			}
			return false;
		}
	}

	public PlayerActions(Animator animator, Transform rayPlayer)
	{
		_animator = animator;
		_animator.gameObject.GetOrAddComponent<FireAnimatorEvent>().SetupEvent(
			_actionNameGrab,
			OnGrabExtended
		);
		// The override controller is built from the current controller before being assigned back,
		// so the original clips and parameters carry over.
		_animOverrideController = new AnimatorOverrideController(animator.runtimeAnimatorController);
		animator.runtimeAnimatorController = _animOverrideController;
		_rayPlayer                        = rayPlayer;
	}

	/// <summary>
	/// The Unity bool check skips the reset when the animator has been destroyed.
	/// </summary>
	public void Reset()
	{
		if(_animator)
		{
			_animator.SetBool(_actionNameGrabActive, false);
			_animator.SetBool(_actionNameInteract, false);
		}
	}

	public void DoAttack()
	//Attack
	{
		_animator.SetTrigger(_actionNameAttack);
		OnAttack?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Scans all animator parameters on each call, so a controller without GrabActive simply skips
	/// those SetBool calls.
	/// </summary>
	private bool HasAnimatorParameter(string parameterName)
	{
		return _animator.parameters.Any(x => x.name == parameterName);
	}

	public void DoCrouch(bool doCrouch)
	//Crouch
	{
		OnCrouch?.Invoke(doCrouch);
	}

	public void DoGrabOn()
	//Grab
	{
		if(_lastGrab)
		{
			Debug.LogWarning("Attempted DoGrabOn without prior DoGrabOff");
			return;
		}

		// The animation path defers target selection to OnGrabExtended. Without a GrabActive
		// parameter it falls back to an immediate raycast.
		if(_useSingleGrabAnimation && HasAnimatorParameter(_actionNameGrabActive))
		{
			_animator.SetTrigger(_actionNameGrab);
			_animator.SetBool(_actionNameGrabActive, true);
		}
		else
		{
			GrabFromRaycast();
		}
	}

	public void DoGrabOff()
	//Drop
	{
		if(!AllowDrop)
		{
			Debug.Log("AllowDrop is false, refusing to drop Spark");
			return;
		}

		if(!_lastGrab)
		{
			return;
		}

		ReleaseCurrentGrab();
	}

	/// <summary>
	/// Releases only when the held transform is the target or one of its descendants. It forces
	/// AllowDrop back to true.
	/// </summary>
	public void ReleaseHeldTarget(Transform target)
	{
		if (target == null || _lastGrab == null || !_lastGrab.IsChildOf(target))
		{
			return;
		}

		AllowDrop = true;
		ReleaseCurrentGrab();
	}

	private void ReleaseCurrentGrab()
	{
		// _lastGrab is cleared before OnGrabOff fires, so handlers see the grab as released.
		Transform oldGrab = _lastGrab;
		_lastGrab = null;
		OnGrabOff?.Invoke(this, oldGrab);

		// Rechecking _lastGrab keeps GrabActive true if an OnGrabOff handler grabbed something
		// new.
		if(!_lastGrab && _useSingleGrabAnimation && HasAnimatorParameter(_actionNameGrabActive))
		{
			_animator.SetBool(_actionNameGrabActive, false);
		}
	}

	public void DoGrabToggle()
	//Grab Toggle
	{
		if(_lastGrab)
		{
			DoGrabOff();
		}
		else
		{
			DoGrabOn();
		}
	}

	/// <summary>
	/// Invoked by the Grab animator event. It is ignored in immediate mode, and it keeps the
	/// current hold when dropping is disallowed.
	/// </summary>
	private void OnGrabExtended()
	{
		if(!_useSingleGrabAnimation)
		{
			return;
		}

		if(!AllowDrop && _lastGrab != null)
		{
			return;
		}

		GrabFromRaycast();
	}

	private void GrabFromRaycast()
	{
		// Searches for grabbables only and overwrites any previous _lastGrab.
		_lastGrab = Raycast(true, false);
		if(_lastGrab != null)
		{
			OnGrabOn?.Invoke(this, _lastGrab);
			return;
		}

		// On a miss it clears GrabActive so the hold animation does not stay on with nothing held.
		if(HasAnimatorParameter(_actionNameGrabActive))
		{
			_animator.SetBool(_actionNameGrabActive, false);
		}
	}

	public void SetSingleGrabAnimationEnabled(bool isEnabled)
	{
		_useSingleGrabAnimation = isEnabled;

		if(!isEnabled && HasAnimatorParameter(_actionNameGrabActive))
		{
			_animator.SetBool(_actionNameGrabActive, false);
		}
	}

	/// <summary>
	/// Drops any current hold first by forcing AllowDrop. It then holds objToGrab without checking
	/// IsGrabbable.
	/// </summary>
	public void ForceGrabOn(Transform objToGrab)
	{
		if(_lastGrab)
		{
			AllowDrop = true;
			DoGrabOff();
		}
		_lastGrab = objToGrab;
		OnGrabOn?.Invoke(this, _lastGrab);
	}

	/// <summary>
	/// Raises OnGrabOn for the target without recording it in _lastGrab.
	/// </summary>
	public void DoGrabOn(Transform target)
	{
		if(IsGrabbable(target))
		{
			OnGrabOn?.Invoke(this, target);
		}
	}

	public void DoGrabOff(Transform target)
	{
		// Only logs here; the drop still proceeds below.
		if(!AllowDrop)
		{
			Debug.Log("Direct-drop does not support Force Grab");
		}

		var sparkRef = target ? target.GetComponentInParent<SparkRef>() : null;

		// True only when the target sits under a SparkRef whose TraitGrabbable reports IsGrabbed.
		bool isGrabbed =
			(sparkRef != null ? sparkRef.Spark.GetTrait<TraitGrabbable>() : null) is
			{
				IsGrabbed: true
			};

		if(isGrabbed)
		{
			GameObject sparkActor = sparkRef.Spark.Actor;
			// Clears the tracked hold only if it lies under this spark's actor, so an unrelated
			// held object stays held.
			if(sparkActor != null && _lastGrab != null && _lastGrab.IsChildOf(sparkActor.transform))
			{
				_lastGrab = null;
				AllowDrop = true;
			}

			OnGrabOff?.Invoke(this, target);
		}
	}

	public void DoInteractOn()
	//Interact
	{
		if(_lastInteract)
		{
			Debug.LogWarning("Attempted DoInteractOn without prior DoInteractOff");
			return;
		}

		// Prefers the held object when it is interactable. Otherwise it raycasts for interactables
		// only. OnInteractOn fires even when the result is null.
		if(IsInteractable(_lastGrab))
		{
			_lastInteract = _lastGrab;
		}
		else
		{
			_lastInteract = Raycast(false, true);
		}

		OnInteractOn?.Invoke(this, _lastInteract);
		// The Interact animation plays only when nothing is held.
		_animator.SetBool(_actionNameInteract, !_lastGrab);
	}

	public void DoInteractOff()
	{
		// Still clears the Interact bool, so a stray off call resets the animator.
		if(!_lastInteract)
		{
			_animator.SetBool(_actionNameInteract, false);
			return;
		}

		OnInteractOff?.Invoke(this, _lastInteract);
		_lastInteract = null;
		_animator.SetBool(_actionNameInteract, false);
	}

	public void DoInteractToggle()
	//Interact
	{
		if(_lastInteract)
		{
			DoInteractOff();
		}
		else
		{
			DoInteractOn();
		}
	}

	public void DoInteractOn(Transform target)
	{
		if(IsInteractable(target))
		{
			OnInteractOn?.Invoke(this, target);
		}
	}

	public void DoInteractOff(Transform target)
	{
		if(IsInteractable(target))
		{
			OnInteractOff?.Invoke(this, target);
		}
	}

	public Transform LastGrab => _lastGrab;
	/// <summary>
	/// Tries four casts in order, each limited to 1 unit, excluding the Map and Player layers and
	/// sharing one 20-entry buffer. The first cast that yields a valid target wins.
	/// </summary>
	public Transform Raycast(bool checkForGrab, bool checkForInteract)
	{
		if(_rayCamera == null)
		{
			_rayCamera = Camera.main?.transform;
		}

		if (_rayCamera == null)
		{
			return null;
		}

		var         maxHits = 20;
		RaycastHit[] hitArray = new RaycastHit[maxHits];
		const float maxDistance = 1f;
		int         rayLayerMask =
			~Constants.Layers.MapMask
			& ~Constants.Layers.PlayerMask;

		Ray camRay = new(_rayCamera.position, _rayCamera.forward);
		if (RaycastFromRay(camRay, checkForGrab, checkForInteract, hitArray, maxDistance, rayLayerMask, out Transform result))
		{
			return result;
		}

		// First person overlap fallback: raycast from player body/head.
		Vector3 playerOrigin = _rayPlayer.position + _rayPlayerOffset;
		Ray playerRay = new(playerOrigin, _rayPlayer.forward);
		if (RaycastFromRay(playerRay, checkForGrab, checkForInteract, hitArray, maxDistance, rayLayerMask, out result))
		{
			return result;
		}

		const float offset = 0.5f;
		// The box origin is 0.5 units ahead of playerOrigin along the player's own forward axis.
		Vector3 boxOrigin = playerOrigin + _rayPlayer.TransformDirection(new Vector3(0f, 0f, offset));

		// Thin-range boxcast for Grab/Interact prioritization
		Vector3 smolBoxCast = new(0.25f, 0.25f, 0.5f);
		// BoxCastNonAlloc takes half extents, so this box is 0.5 by 0.5 by 1 units. It uses
		// Quaternion.identity, so the box is world-aligned rather than turned with the player.
		if (Boxcast(boxOrigin, smolBoxCast, checkForGrab, checkForInteract, hitArray, maxDistance, rayLayerMask, out result))
		{
			return result;
		}

		// Full range boxcast for Grab/Interact prioritization
		Vector3 boxCast = new(0.5f, 0.75f, 0.5f);
		// The larger half extents give a 1 by 1.5 by 1 box, which catches targets the thin box
		// missed.
		if (Boxcast(boxOrigin, boxCast, checkForGrab, checkForInteract, hitArray, maxDistance, rayLayerMask, out result))
		{
			return result;
		}

		// No luck
		return null;
	}

	private static bool RaycastFromRay(
		Ray ray,
		bool checkForGrab,
		bool checkForInteract,
		RaycastHit[] hits,
		float distance,
		int layerMask,
		out Transform raycast
	)
	{
		int hitCount = Physics.RaycastNonAlloc(ray, hits, distance, layerMask);
		if (hitCount > 0
			 && CheckForValidHit(
				 hits,
				 hitCount,
				 checkForGrab,
				 checkForInteract,
				 out raycast
			 )
		)
		{
			return true;
		}

		raycast = null;
		return false;
	}

	private bool Boxcast(
		Vector3               origin,
		Vector3               extents,
		bool                  checkForGrab,
		bool                  checkForInteract,
		RaycastHit[]          hits,
		float                 distance,
		int                   layerMask,
		out Transform boxCast
	)
	{
		// The box sweeps along the player's forward direction, not the camera's.
		int hitCount = Physics.BoxCastNonAlloc(
			origin,
			extents,
			_rayPlayer.forward,
			hits,
			Quaternion.identity,
			distance,
			layerMask
			);
		if (hitCount > 0
			 && CheckForValidHit(
				 hits,
				 hitCount,
				 checkForGrab,
				 checkForInteract,
				 out boxCast
			 )
		)
		{
			return true;
		}

		boxCast = null;
		return false;
	}

	private static bool CheckForValidHit(
		RaycastHit[]  hits,
		int           hitCount,
		bool          checkForGrab,
		bool          checkForInteract,
		out Transform target
	)
	{
		// Sorting by distance makes each FirstOrDefault below return the nearest match.
		var validHits = hits
						.OrderBy(x => x.distance)
						.ToArray();

		// A grabbable hit takes priority over an interactable one when both flags are set.
		if(checkForGrab)
		{
			RaycastHit first = validHits.FirstOrDefault(IsGrabbable);
			// FirstOrDefault yields a default RaycastHit with a null transform when nothing
			// matches, hence this check.
			if(first.transform != null)
			{
				target = first.transform;
				return true;
			}
		}

		if(checkForInteract)
		{
			RaycastHit first = validHits.FirstOrDefault(IsInteractable);
			if(first.transform != null)
			{
				target = first.transform;
				return true;
			}
		}

		target = null;
		return false;
	}
}
