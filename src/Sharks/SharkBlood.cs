using UnityEngine;

namespace ValvaRel.Sharks
{
	// Blood is a cloud: it starts small and thick, swells as it leaves,
	// and fades until it is not there.
	public static class SharkBlood
	{
		private static ParticleSystem clouds;
		private static Texture2D      puff;
		private static bool           failed;

		/// <summary>
		/// Clears the cached system and the failure flag so the next spill builds a new one; the
		/// texture is kept.
		/// </summary>
		public static void Forget()
		{
			clouds = null;
			failed = false;
		}

		public static void Spill(Vector3 position, int amount, float spread)
		{
			// Once a spill has thrown, blood stays off until Forget is called.
			if (!SharkManager.Blood || failed || amount <= 0)
			{
				return;
			}

			try
			{
				if (clouds == null)
				{
					Make();
				}

				if (clouds == null)
				{
					return;
				}

				clouds.transform.position = position;
				// The emit sphere has a floor of 0.02 so a zero or negative spread still gives a
				// small cloud.
				var shape = clouds.shape;
				shape.radius = Mathf.Max(spread, 0.02f);

				// Every spill adds its own particles, which live out their
				// own lives up to the particle cap.
				clouds.Emit(amount);
			}
			catch (System.Exception problem)
			{
				failed = true;
				MelonLoader.MelonLogger.Warning("Shark: no blood: " + problem.Message);
			}
		}

		private static void Make()
		{
			// One shared system serves every shark; each spill moves it to the hit point before
			// emitting.
			var holder = new GameObject("ValneLioSharkBlood");
			clouds = holder.AddComponent<ParticleSystem>();
			clouds.Stop();

			var main = clouds.main;
			main.loop = false;
			main.playOnAwake = false;
			// World space keeps emitted particles where they were released when the system is
			// moved to the next spill.
			main.simulationSpace = ParticleSystemSimulationSpace.World;
			main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 8f);

			// It leaves slowly and keeps leaving.
			main.startSpeed = new ParticleSystem.MinMaxCurve(0.03f, 0.2f);

			main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.40f);
			main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
			main.startColor = new ParticleSystem.MinMaxGradient(
				new Color(0.5f, 0.02f, 0.02f, 0.55f),
				new Color(0.32f, 0f, 0f, 0.75f));
			main.gravityModifier = new ParticleSystem.MinMaxCurve(0f);
			main.maxParticles = 700;

			var shape = clouds.shape;
			shape.shapeType = ParticleSystemShapeType.Sphere;
			shape.radius = 0.1f;

			var emission = clouds.emission;
			// No emission over time: particles only come from Emit.
			emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);

			var renderer = holder.GetComponent<ParticleSystemRenderer>();
			renderer.renderMode = ParticleSystemRenderMode.Billboard;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;

			var material = Materials.Unlit(Puff(), 3000);

			if (material != null)
			{
				renderer.sharedMaterial = material;
			}

			// The cloud grows over its life and its alpha fades in quickly
			// and out slowly. A failure here only loses the swelling and
			// fading, not the blood.
			try
			{
				var scaled = clouds.sizeOverLifetime;
				scaled.enabled = true;
				// The size multiplier runs from 0.5 to 4 over the life, so a 0.3 start size ends
				// near 1.2.
				scaled.size = new ParticleSystem.MinMaxCurve(1f,
					AnimationCurve.EaseInOut(0f, 0.5f, 1f, 4f));

				var faded = clouds.colorOverLifetime;
				faded.enabled = true;

				var fading = new Gradient();
				fading.SetKeys(
					new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
					new[]
					{
						new GradientAlphaKey(0f, 0f),
						new GradientAlphaKey(1f, 0.06f),
						new GradientAlphaKey(0.5f, 0.5f),
						new GradientAlphaKey(0f, 1f),
					});
				faded.color = new ParticleSystem.MinMaxGradient(fading);
			}
			catch (System.Exception problem)
			{
				MelonLoader.MelonLogger.Warning(
					"Shark blood: the clouds will not swell or fade: " + problem.Message);
			}

			clouds.Play();
		}

		private static Texture2D Puff()
		{
			if (puff != null)
			{
				return puff;
			}

			// DontUnloadUnusedAsset keeps the texture alive between Forget and the next Make.
			puff = new Texture2D(48, 48, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
			puff.wrapMode = TextureWrapMode.Clamp;

			for (int y = 0; y < 48; y++)
			{
				for (int x = 0; x < 48; x++)
				{
					var dx = (x + 0.5f) / 48f * 2f - 1f;
					var dy = (y + 0.5f) / 48f * 2f - 1f;

					// Distance from the centre in -1..1 texture space; beyond 1, the corners,
					// weight is 0.
					var weight = 1f - Mathf.Sqrt(dx * dx + dy * dy);
					weight = Mathf.Clamp01(weight);

					// Solid at the middle, gone at the edge.
					var shape = weight * weight * (3f - 2f * weight);

					puff.SetPixel(x, y, new Color(1f, 1f, 1f, shape));
				}
			}

			puff.Apply();
			return puff;
		}
	}
}
