using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Sharks;

// What the host tells the others about one of its sharks: where it is and how it is posed.
public struct SharkState
{
    public ushort id;
    public Vector3 position;
    public Quaternion rotation;
    public float size;
    public bool dead;
    public float biteFrame;
    public float biteWeight;
    public byte moveClip;       // 0 none, 1 breach, 2 spyhop
    public float moveFrame;
    public float moveWeight;
    public float bend;
    public float shake;
}

// A player a shark can go for: her rig, her id in the server, and whether she is the one on this machine.
public struct SharkPlayer
{
    public RigManager rig;
    public byte id;
    public bool local;
}
