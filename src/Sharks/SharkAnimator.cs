using UnityEngine;

using ValvaRel.Zombies;

namespace ValvaRel.Sharks
{
	/// <summary>
	/// Drives a bone hierarchy built from the model's bind pose: a looping swim song, an optional
	/// single-frame overlay on top, an ease from the pose held at the last switch, then a turn
	/// bend.
	/// </summary>
	public class SharkAnimator
	{
		public readonly Transform[] bones;
		public readonly SkinnedMeshRenderer renderer;

		/// <summary>
		/// positions and rotations hold the pose last written to the bones, so a switch can copy it
		/// as the starting pose.
		/// </summary>
		private readonly NpcModel  model;
		private readonly Vector3[] positions;
		private readonly Quaternion[] rotations;

		// What the shark looked like the instant it switched songs. The new
		// song is blended away from that instead of being shown straight
		// away, or every switch would show a snap.
		private readonly Vector3[]    fromPositions;
		private readonly Quaternion[] fromRotations;

		// Where the swim song is, and how much of the blend from the old
		// pose is still left.
		private ZombieSequence swim;
		private float          swimTime;
		private float          easeLeft;
		private float          easeTotal;

		private ZombieSequence over;
		private float          overFrame;
		private float          overWeight;
		private bool           overInPlace;

		// When the overlay is held in place, the bones up to and including
		// the root keep the swim pose.
		private readonly int travelBones;

		// Bent through the head and tail by the shark's turn, which is what
		// makes it bank.
		private readonly (Transform bone, float degrees)[] bendBones;
		private readonly Transform root;

		public float bend;
		public float shake;

		public SharkAnimator(NpcModel model, Transform parent, int layer)
		{
			this.model = model;
			root       = parent;

			var count = model.BoneCount;

			bones         = new Transform[count];
			positions     = new Vector3[count];
			rotations     = new Quaternion[count];
			fromPositions = new Vector3[count];
			fromRotations = new Quaternion[count];

			// A parent's index must come before its child's, or bones[father] is still null when
			// the child is parented.
			for (var i = 0; i < count; i++)
			{
				var node = new GameObject(model.boneNames[i]);
				node.layer = layer;

				var father = model.boneParents[i];

				node.transform.SetParent(father >= 0 ? bones[father] : parent, false);
				node.transform.localPosition = model.bindPositions[i];
				node.transform.localRotation = model.bindRotations[i];

				bones[i]     = node.transform;
				positions[i] = model.bindPositions[i];
				rotations[i] = model.bindRotations[i];
			}

			var holder = new GameObject("Skin");
			holder.layer = layer;
			holder.transform.SetParent(parent, false);

			renderer = holder.AddComponent<SkinnedMeshRenderer>();

			renderer.sharedMesh       = model.mesh;
			renderer.bones            = bones;
			renderer.rootBone         = bones[0];
			renderer.sharedMaterials  = model.Materials();
			renderer.updateWhenOffscreen = true;

			// If several bones are named root, the last one wins; with none, travelBones stays 0
			// and an in-place overlay moves every bone.
			for (int i = 0; i < count; i++)
			{
				if (model.boneNames[i] == "root")
				{
					travelBones = i + 1;
				}
			}

			bendBones = new[]
			{
				(Bone("spine_01"), 9f),
				(Bone("spine_02"), 8f),
				(Bone("head"),     6f),
				(Bone("tail_01"), -6f),
				(Bone("tail_02"), -8f),
				(Bone("tail_03"), -9f),
				(Bone("tail_04"), -9f),
				(Bone("tail_05"), -8f),
			};
		}

		/// <summary>
		/// An unknown name falls back to the first bone, so a missing bend bone bends the first
		/// bone instead of throwing.
		/// </summary>
		public Transform Bone(string name)
		{
			for (int i = 0; i < model.boneNames.Length; i++)
			{
				if (model.boneNames[i] == name)
				{
					return bones[i];
				}
			}
			return bones[0];
		}

		public string Swimming => swim == null ? null : swim.name;

		// The last frame of a song.
		public int LastFrame(string name)
		{
			return model.sequences.TryGetValue(name, out var sequence)
				? sequence.frames - 1
				: 0;
		}

		// The frame a song reaches one of its own named moments.
		public float FrameOf(string name, string moment, float otherwise)
		{
			if (!model.sequences.TryGetValue(name, out var sequence))
			{
				return otherwise;
			}

			for (int i = 0; i < sequence.eventNames.Length; i++)
			{
				if (sequence.eventNames[i] == moment)
				{
					// eventCycles is a fraction of the song, so 0.5 in a 21-frame song is frame
					// 10.
					return sequence.eventCycles[i] * (sequence.frames - 1);
				}
			}

			return otherwise;
		}

		// Carries on with another swim song rather than starting it: the
		// two can be shaped nothing alike, and starting over would snap.
		public void Swim(string name, float ease = 0.6f)
		{
			// Asking for the song already playing does nothing, so calling this every frame does
			// not restart the ease.
			if (!model.sequences.TryGetValue(name, out var sequence) || sequence == swim)
			{
				return;
			}

			System.Array.Copy(positions, fromPositions, positions.Length);
			System.Array.Copy(rotations, fromRotations, rotations.Length);

			// The new song keeps the earlier one's place in its cycle; the
			// first song starts at a random place so sharks do not swim in
			// step with each other.
			swimTime = swim != null ? swimTime / swim.Duration * sequence.Duration
				: UnityEngine.Random.Range(0f, sequence.Duration);

			swim      = sequence;
			easeLeft  = ease;
			easeTotal = ease;
		}

		// Lays a frame of another song over the swim, by a weight.
		public void Over(string name, float frame, float weight, bool inPlace = false)
		{
			overInPlace = inPlace;

			// overInPlace is set even when the overlay is cleared, so it is ready for the next
			// call.
			if (weight <= 0f || !model.sequences.TryGetValue(name, out var sequence))
			{
				overWeight = 0f;
				return;
			}

			over = sequence;
			overFrame = Mathf.Clamp(frame, 0f, sequence.frames - 1);
			overWeight = Mathf.Clamp01(weight);
		}

		public void Update(float dt, float rate)
		{
			if (swim == null)
			{
				return;
			}

			swimTime += dt * rate;

			// Taking off whole durations rather than one keeps the time in range even after a long
			// frame or a high rate.
			if (swimTime >= swim.Duration)
			{
				swimTime -= Mathf.Floor(swimTime / swim.Duration) * swim.Duration;
			}

			// How far the pose has come back from the one it started from.
			var ease = 1f;

			if (easeLeft > 0f)
			{
				easeLeft -= dt;
				// The linear fraction goes through smoothstep, so the ease starts and ends without
				// a jolt; halfway (0.5) stays 0.5.
				ease = easeLeft <= 0f ? 1f : 1f - easeLeft / easeTotal;
				ease = ease * ease * (3f - 2f * ease);
			}

			// Frame indices are multiplied by the bone count, because each song stores every bone
			// of a frame one after another.
			Frames(swim, swimTime * swim.fps, out var swimA, out var swimB, out var swimT);

			var overA = 0; var overB = 0; var overT = 0f;
			var hasOver = overWeight > 0f && over != null;

			if (hasOver)
			{
				Frames(over, overFrame, out overA, out overB, out overT);
			}

			for (int i = 0, count = bones.Length; i < count; i++)
			{
				var position = Mix(swim.positions[swimA + i],
					swim.positions[swimB + i], swimT);

				var rotation = Mix(swim.rotations[swimA + i],
					swim.rotations[swimB + i], swimT);

				if (hasOver)
				{
					// In place, bones before travelBones keep the swim pose, so the overlay cannot
					// move the shark off its path.
					if (!overInPlace || i >= travelBones)
					{
						position = Mix(position,
							Mix(over.positions[overA + i], over.positions[overB + i], overT),
							overWeight);

						rotation = Mix(rotation,
							Mix(over.rotations[overA + i], over.rotations[overB + i], overT),
							overWeight);
					}
				}

				// The ease comes after the overlay, so the whole blended pose fades in from the
				// saved one.
				if (ease < 1f)
				{
					position = Mix(fromPositions[i], position, ease);
					rotation = Mix(fromRotations[i], rotation, ease);
				}

				positions[i] = position;
				rotations[i] = rotation;

				bones[i].localPosition = position;
				bones[i].localRotation = rotation;
			}

			// The turn is put on after, about the shark's own up axis, so
			// the roll is the whole of the body instead of an axis that
			// moves with each bone.
			if (Mathf.Abs(bend) > 0.01f || Mathf.Abs(shake) > 0.01f)
			{
				var up = root.up;

				for (int i = 0; i < bendBones.Length; i++)
				{
					var degrees = bendBones[i].degrees * bend;

					if (bendBones[i].degrees > 0f)
					{
						// Shake only moves bones with positive degrees, the spine and head, scaled
						// so a 9-degree bone takes the full shake.
						degrees += shake * bendBones[i].degrees / 9f;
					}

					var bone = bendBones[i].bone;
					bone.rotation = Quaternion.AngleAxis(degrees, up) * bone.rotation;
				}
			}
		}

		// The two frames either side of a point in a song, and how far
		// between them it is.
		private void Frames(ZombieSequence sequence, float at,
			out int first, out int second, out float between)
		{
			var last = sequence.frames - 1;

			var a = Mathf.Clamp((int)at, 0, last);
			var b = a + 1;

			if (b > last)
			{
				// Past the last frame, a looping song blends into frame 0; any other song holds
				// its last frame.
				b = sequence.loop ? 0 : last;
			}

			between = Mathf.Clamp01(at - a);

			first  = a * bones.Length;
			second = b * bones.Length;
		}

		private static Vector3 Mix(Vector3 a, Vector3 b, float t)
		{
			return new Vector3(
				a.x + (b.x - a.x) * t,
				a.y + (b.y - a.y) * t,
				a.z + (b.z - a.z) * t);
		}

		private static Quaternion Mix(Quaternion a, Quaternion b, float t)
		{
			// q and -q are the same rotation; flipping b onto a's side keeps the blend on the
			// short way round.
			var sign = (a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w) < 0f ? -1f : 1f;

			var x = a.x + (b.x * sign - a.x) * t;
			var y = a.y + (b.y * sign - a.y) * t;
			var z = a.z + (b.z * sign - a.z) * t;
			var w = a.w + (b.w * sign - a.w) * t;

			var length = Mathf.Sqrt(x * x + y * y + z * z + w * w);

			// A near-zero length cannot be normalised, so b is returned as it is.
			if (length < 0.0001f)
			{
				return b;
			}

			return new Quaternion(x / length, y / length, z / length, w / length);
		}
	}
}
