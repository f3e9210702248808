/*
 * Carries sharks over a LabFusion server through one module with two message handlers, which
 * Register sets up together. A shark's state snapshot and its one-off events each become a message
 * type. On both the sending and the receiving side, that message type runs a single Serialize
 * method over a fixed list of fields. Snapshots go to the other clients without guarantee of
 * arrival, while events go reliably. Received messages are unpacked and handed to
 * SharkManager.NetState or SharkManager.NetEvent.
 */
using System.Collections.Generic;

using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;

using Il2CppSLZ.Marrow;

using UnityEngine;

namespace ValvaRel.Sharks
{
	// Its own module, because a module's scope is its own.
	public class SharkModule : Module
	{
		public override string Name => "Shark";
		public override string Author => "ReefWorks";
		public override System.Version Version => new System.Version(1, 0, 0);
	}

	/// <summary>
	/// Wraps one SharkState for the wire.
	/// </summary>
	public class SharkStateData : INetSerializable
	{
		public SharkState state;

		/// <summary>
		/// The fields come to a ushort, fourteen floats, a byte and a bool, which is 60 bytes at
		/// one byte per bool and fits under the 64 given.
		/// </summary>
		public int? GetSize() => 64;

		public void Serialize(INetSerializer serializer)
		{
			// SerializeValue takes its argument by ref, so each field is copied into a local
			// first. When writing, the locals carry the state's values out; when reading, they are
			// overwritten with what arrived.
			ushort id = state.id;
			float x = state.position.x, y = state.position.y, z = state.position.z;
			float rx = state.rotation.x, ry = state.rotation.y, rz = state.rotation.z, rw = state.rotation.w;
			float size = state.size;
			bool dead = state.dead;
			float biteFrame = state.biteFrame;
			float biteWeight = state.biteWeight;
			byte moveClip = state.moveClip;
			float moveFrame = state.moveFrame;
			float moveWeight = state.moveWeight;
			float bend = state.bend;
			float shake = state.shake;

			// Reading and writing share this order. Moving, adding or dropping a field on one side
			// only would shift every later value.
			serializer.SerializeValue(ref id);
			serializer.SerializeValue(ref x);
			serializer.SerializeValue(ref y);
			serializer.SerializeValue(ref z);
			serializer.SerializeValue(ref rx);
			serializer.SerializeValue(ref ry);
			serializer.SerializeValue(ref rz);
			serializer.SerializeValue(ref rw);
			serializer.SerializeValue(ref size);
			serializer.SerializeValue(ref dead);
			serializer.SerializeValue(ref biteFrame);
			serializer.SerializeValue(ref biteWeight);
			serializer.SerializeValue(ref moveClip);
			serializer.SerializeValue(ref moveFrame);
			serializer.SerializeValue(ref moveWeight);
			serializer.SerializeValue(ref bend);
			serializer.SerializeValue(ref shake);

			// Only a reader builds a new state from the locals; a writer leaves its state as it
			// was.
			if (serializer.IsReader)
			{
				state = new SharkState
				{
					id = id,
					position = new Vector3(x, y, z),
					rotation = new Quaternion(rx, ry, rz, rw),
					size = size,
					dead = dead,
					biteFrame = biteFrame,
					biteWeight = biteWeight,
					moveClip = moveClip,
					moveFrame = moveFrame,
					moveWeight = moveWeight,
					bend = bend,
					shake = shake,
				};
			}
		}
	}

	public class SharkEventData : INetSerializable
	{
		public byte kind;
		public ushort shark;
		public byte who;
		public float amount;
		public Vector3 point;
		public bool flag;

		/// <summary>
		/// A byte, a ushort, a byte, four floats and a bool make 21 bytes, under the 24 given.
		/// </summary>
		public int? GetSize() => 24;

		public void Serialize(INetSerializer serializer)
		{
			// The point travels as three floats and is put back together only when reading.
			float x = point.x, y = point.y, z = point.z;

			serializer.SerializeValue(ref kind);
			serializer.SerializeValue(ref shark);
			serializer.SerializeValue(ref who);
			serializer.SerializeValue(ref amount);
			serializer.SerializeValue(ref x);
			serializer.SerializeValue(ref y);
			serializer.SerializeValue(ref z);
			serializer.SerializeValue(ref flag);

			if (serializer.IsReader)
			{
				point = new Vector3(x, y, z);
			}
		}
	}

	public class SharkStateMessage : ModuleMessageHandler
	{
		protected override void OnHandleMessage(ReceivedMessage received)
		{
			SharkManager.NetState(received.ReadData<SharkStateData>().state);
		}
	}

	public class SharkEventMessage : ModuleMessageHandler
	{
		protected override void OnHandleMessage(ReceivedMessage received)
		{
			var data = received.ReadData<SharkEventData>();
			// A missing sender is passed on as the default value rather than stopping the event.
			SharkManager.NetEvent(data.kind, data.shark, data.who,
				data.amount, data.point, data.flag, received.Sender.GetValueOrDefault());
		}
	}

	public static class SharkFusion
	{
		public static void Register()
		{
			ModuleManager.RegisterModule<SharkModule>();
			ModuleMessageManager.RegisterHandler<SharkStateMessage>();
			ModuleMessageManager.RegisterHandler<SharkEventMessage>();
		}

		public static bool InServer()
		{
			return NetworkInfo.HasServer;
		}

		public static bool IsHost()
		{
			return NetworkInfo.IsHost;
		}

		public static byte LocalId()
		{
			// The small id fits in a byte, the same width as the who field of an event.
			return PlayerIDManager.LocalSmallID;
		}

		// Every other player with a rig whose entity this client does not
		// own.
		public static void AddOthers(List<SharkPlayer> into)
		{
			foreach (var other in NetworkPlayer.Players)
			{
				if (other == null || !other.HasRig)
				{
					continue;
				}

				var entity = other.NetworkEntity;

				// Only rigs owned elsewhere are added; this client's own
				// rig and rigs without an entity are skipped.
				if (entity == null || entity.IsOwner)
				{
					continue;
				}

				var rigManager = other.RigRefs == null ? null : other.RigRefs.RigManager;

				if (rigManager != null)
				{
					// These entries are marked not local, because only rigs owned by another
					// client reach this point.
					into.Add(new SharkPlayer
					{
						rig = rigManager,
						id = other.PlayerID.SmallID,
						local = false,
					});
				}
			}
		}

		// The state goes out to the other clients, unreliably.
		public static void RelayState(SharkState state)
		{
			MessageRelay.RelayModule<SharkStateMessage, SharkStateData>(
				new SharkStateData { state = state }, CommonMessageRoutes.UnreliableToOtherClients);
		}

		public static void RelayEvent(byte kind, ushort shark, byte who,
			float amount, Vector3 point, bool flag)
		{
			var evt = new SharkEventData
			{
				kind = kind,
				shark = shark,
				who = who,
				amount = amount,
				point = point,
				flag = flag,
			};

			// Hurts and spawn requests go to the server; everything else goes out to
			// the other clients.
			var fromClient = kind == SharkNet.Hurt
				|| kind == SharkNet.PleaseSpawn;

			// A client cannot hurt a shark or spawn one by itself, so it asks the server. Anything
			// else it sends is meant for everyone else directly.
			MessageRelay.RelayModule<SharkEventMessage, SharkEventData>(evt,
				fromClient ? CommonMessageRoutes.ReliableToServer : CommonMessageRoutes.ReliableToOtherClients);
		}
	}
}
