// Stand-in for the FluidLab mod's water (a small working replacement, see README): a box of liquid as
// big as its transform's scale, centred on it, that keeps the splashes it has taken for the surface to show.
using System.Collections.Generic;
using UnityEngine;

namespace FluidLab
{
    public class LiquidVolume : MonoBehaviour
    {
        public float Density = 1000f;
        public readonly List<(Vector3 position, float speed, float size)> Splashes = new List<(Vector3, float, float)>();

        public Vector3 WorldCenter => transform.position;
        public Vector3 WorldSize => transform.lossyScale;

        public void Splash(Vector3 position, float speed, float size) { Splashes.Add((position, speed, size)); }
    }
}
