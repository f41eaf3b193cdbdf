/*
 * Shows a magnet's countdown as a beeping sprite. SetState stores the load and, for a non-negative
 * time, the timer; the first such call beeps at once. Update counts the timer down, beeps whenever
 * beepTimer runs out, shrinks the beeper and tints it from green to red by load. A metal break
 * effect spawns on disable only if a timer was ever set.
 */
using ROUK.Common;
using ROUK.Visuals;
using RoR2;
using UnityEngine;

namespace ROUK.Projectiles;

public class MagnetGhostFx : MonoBehaviour
{
	private float timer = -1f;
	private float load;
	private float beepTimer;
	private Transform beeper;
	private SpriteRenderer beeperSprite;
	private AudioClip beepClip;
	private float beepVolume = 0.2f;
	private Vector3 beeperScale;

	private void OnEnable()
	{
		timer = -1f;
		load = 0f;
		beepTimer = 0f;
	}

	private void OnDisable()
	{
		if (timer >= 0f)
		{
			UkFx.Spawn("BreakParticleMetal", transform.position, Quaternion.identity, 1f, 2f);
		}
	}

	public void SetState(float time, float newLoad)
	{
		load = newLoad;
		// A negative time updates only the load and leaves the ghost idle.
		if (time < 0f)
		{
			return;
		}

		bool first = timer < 0f;
		timer = time;
		if (first)
		{
			Beep();
		}
	}

	private void Update()
	{
		if (timer < 0f)
		{
			return;
		}

		float dt = Time.deltaTime;
		timer = Mathf.Max(0f, timer - dt);
		beepTimer -= dt;

		if (beepTimer <= 0f)
		{
			Beep();
		}

		if (beeper)
		{
			beeper.localScale = Vector3.Lerp(beeper.localScale, Vector3.zero, dt * 5f);
			var cam = Camera.main;
			if (cam)
			{
				beeper.rotation = Quaternion.LookRotation(beeper.position - cam.transform.position);
			}

			if (beeperSprite)
			{
				beeperSprite.color = Color.Lerp(Color.green, Color.red, load);
			}
		}
	}

	private void Beep()
	{
		// The gap is a sixth of the time left, at least 0.05 s: with 6 s left it beeps every
		// second, and under 0.3 s every 0.05 s.
		beepTimer = Mathf.Max(timer / 6f, 0.05f);

		if (!beeper)
		{
			var template = UkFx.Template("Beeper");
			if (template)
			{
				// The beeper is built on the first beep, under the first child when there is one.
				var parent = transform.childCount > 0 ? transform.GetChild(0) : transform;
				var go = Object.Instantiate(template, parent);
				go.transform.localPosition = Vector3.zero;
				go.SetActive(true);
				beeper = go.transform;
				beeperSprite = go.GetComponentInChildren<SpriteRenderer>(true);
				if (beeperSprite)
				{
					beeperSprite.enabled = true;
				}

				var src = template.GetComponentInChildren<AudioSource>(true);
				if (src)
				{
					beepClip = src.clip;
					beepVolume = src.volume;
				}

				beeperScale = new Vector3(200f, 200f, 1f);
			}
		}

		if (beeper)
		{
			// Each beep pops the sprite to beeperScale times (load + 1), and Update lerps it back
			// toward zero.
			beeper.localScale = beeperScale * (load + 1f);
		}

		if (beepClip)
		{
			V1Sound.PlayClip(beepClip, transform.position, beepVolume, load / 2f + 0.25f);
		}
	}
}
