/*
 * Death state that plays the shared death sound, pins the camera pivot to the body and zeroes its
 * velocity every tick. After destroyTime the server destroys the body, and the model is removed on
 * exit.
 */
using RoR2;
using EntityStates;
using UnityEngine.Networking;

namespace SilverTheHedgehog.SkillStates
{
	public class Death : GenericCharacterDeath
	{
		protected string soundString = "Play_hedgehogutils_death";

		private const float destroyTime = 1.6f;

		public override void OnEnter()
		{
			base.OnEnter();
			Util.PlaySound(soundString, base.gameObject);
			base.cameraTargetParams.cameraPivotTransform = base.gameObject.transform;
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			if (base.characterMotor) base.characterMotor.velocity = UnityEngine.Vector3.zero;

			if (base.fixedAge >= destroyTime)
			{		
				if (NetworkServer.active)
				{
					DestroyBodyAsapServer();
				}
			}
		}
		public override void OnExit()
		{
			DestroyModel();
			base.OnExit();
		}
    }
}
