using UnityEngine;

namespace ValvaRel.Zombies
{
    /// <summary>
    /// One song of a character: its keys frame by frame, every bone in each frame, and its named moments as fractions of
    /// the song.
    /// </summary>
    public class ZombieSequence
    {
        public string name;
        public float fps;
        public int frames;
        public bool loop;
        public float speed;
        public float[] eventCycles;
        public string[] eventNames;
        public Vector3[] positions;
        public Quaternion[] rotations;

        /// <summary>The song's length in seconds.</summary>
        public float Duration
        {
            get { return frames / fps; }
        }
    }
}
