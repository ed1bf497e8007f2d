/*
 * Weapon that spawns a foam manager and an emitter under the actor, then plays the emitter's
 * particles while firing is held and stops them on release.
 */
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using UnityEngine;

namespace TallaVan
{
	public class SprayFoamGun : Weapon
	{
		ParticleSystem ps;

		protected override void Initialize() {
			Object.Instantiate(Resources.Load<GameObject>("Spray Foam Manager"));
			Object.Instantiate(Resources.Load<GameObject>("Spray Foam Emitter"), Actor.transform);
			// Takes the first ParticleSystem found on the actor or its children.
			ps = Actor.GetComponentInChildren<ParticleSystem>();
			base.Initialize();
		}

		protected override void FireOnce() {
		}

		protected override void FireStart() {
			ps.Play();
		}

		protected override void FireStop() {
			ps.Stop();
		}
	}
}
