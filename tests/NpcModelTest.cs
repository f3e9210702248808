/*
 * Writes a small character in the mod's binary formats into a folder and checks that NpcModel
 * reads it back: bones, songs and their events, a sound, a texture and an attachment.
 * WriteCharacter is also used by MenuTest's materials test. Name writes a one-byte length followed
 * by ASCII, so names must stay under 256 characters. Floats writes each value as a four-byte
 * float.
 */
using System.IO;
using System.Text;
using UnityEngine;
using ValvaRel.Sharks;
using ValvaRel.Zombies;
using Xunit;

namespace ValvaRel.Tests;

public class NpcModelTest : GameTest
{
    private static void Name(BinaryWriter w, string name)
    {
        w.Write((byte)name.Length);
        w.Write(Encoding.ASCII.GetBytes(name));
    }

    private static void Floats(BinaryWriter w, params float[] values)
    {
        foreach (float v in values) w.Write(v);
    }

    // A character of three bones in a chain, one triangle in one material slot, two songs (one with a "hit" moment
    // halfway), a texture, one of two growls, and a blade worn on the head.
    internal static void WriteCharacter(string folder)
    {
        Directory.CreateDirectory(folder);
        using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(folder, "beast.skin"))))
        {
            w.Write(3); w.Write(3); w.Write(1);
            string[] bones = { "root", "spine", "head" };
            for (int i = 0; i < 3; i++)
            {
                // The parent index is i - 1, so root gets -1 and the chain runs root, spine, head,
                // each placed 0.5 further along z.
                Name(w, bones[i]); w.Write(i - 1); Floats(w, 0, 0, i * 0.5f, 0, 0, 0, 1);
            }
            for (int i = 0; i < 3; i++)
            {
                Floats(w, i, 0, 0, 0, 1, 0, 0, 0); w.Write(i); w.Write(0); w.Write(0); w.Write(0); Floats(w, 1, 0, 0, 0);
            }
            // One slot named body, with three indices for the single triangle.
            Name(w, "body"); w.Write(3); w.Write(0); w.Write(1); w.Write(2);
        }
        using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(folder, "beast.anim"))))
        {
            w.Write(3); w.Write(2);
            foreach ((string song, int frames, int events) in new[] { ("idle", 2, 0), ("attack", 11, 1) })
            {
                // Each song runs at 30 per second, and only idle has this flag set. Two frames at
                // 30 give the 2/30 s duration asserted below.
                Name(w, song); w.Write(30f); w.Write(frames); w.Write(song == "idle" ? 1 : 0); w.Write(1f); w.Write(events);
                // The event sits at 0.5 of the song. With 11 frames, numbered 0 to 10, that is
                // frame 5, which is what FrameOf is expected to return.
                if (events > 0) { w.Write(0.5f); Name(w, "hit"); }
                // One key per bone per frame, seven floats each.
                for (int k = 0; k < frames * 3; k++) Floats(w, 0, 0, 0, 0, 0, 0, 1);
            }
        }
        byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 4, 0, 0, 0, 2, 8, 6, 0, 0, 0 };
        File.WriteAllBytes(Path.Combine(folder, "body.png"), png);
        using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(folder, "growl1.wav"))))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(44); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            // Four 16-bit mono samples fill the 8 data bytes, which is why the clip is expected to
            // hold 4 samples.
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(8); w.Write((short)0); w.Write((short)16384); w.Write((short)-16384); w.Write((short)0);
        }
        // The second line has no fields and must be skipped, so only one attachment is expected.
        File.WriteAllText(Path.Combine(folder, "attachments.txt"), "blade|hand|head|0,0.1,0|0,0,0,1|1.5|body.png\nbroken line\n");
        using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(folder, "blade.mesh"))))
        {
            w.Write(3); w.Write(3);
            for (int i = 0; i < 3; i++) Floats(w, i, 1, 0, 0, 0, 1, 0, 0);
            // Three indices make up the blade's one triangle.
            w.Write(0); w.Write(2); w.Write(1);
        }
    }

    [Fact]
    public void LoadsACharacterFromItsFolder()
    {
        WriteCharacter(AssetFiles.Folder("beast"));
        // growl1 is the only growl file written, and the loaded clip is expected to carry that
        // name.
        NpcModel model = new NpcModel("beast", "beast", Color.red, ("growl", "growl", 2));

        Assert.True(model.Load());
        Assert.Equal(new[] { "root", "spine", "head" }, model.boneNames);
        Assert.Equal(new[] { -1, 0, 1 }, model.boneParents);
        Assert.Equal(2, model.sequences.Count);
        SharkAnimator animator = new SharkAnimator(model, new GameObject("Beast").transform, 0);
        Assert.Equal(5f, animator.FrameOf("attack", "hit", -1f), 3);
        // idle has no hit event, so the fallback of -1 comes back.
        Assert.Equal(-1f, animator.FrameOf("idle", "hit", -1f));
        Assert.Equal(2f / 30f, model.sequences["idle"].Duration, 4);

        AudioClip growl = model.Sound("growl");
        Assert.Equal("growl1", growl.name);
        Assert.Equal(4, growl.samples);
        Assert.Null(model.Sound("roar"));

        NpcAttachment blade = Assert.Single(model.attachments);
        Assert.Equal(("hand", "head", 1.5f, 0.1f), (blade.slot, blade.bone, blade.scale, blade.position.y));
        Assert.Equal(3, blade.mesh.vertices.Length);
        Assert.Equal(4, blade.texture.width);
    }

    [Fact]
    public void ACharacterWithMissingFilesStaysFailed()
    {
        string folder = AssetFiles.Folder("gone");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        NpcModel model = new NpcModel("gone", "beast", Color.white);

        Assert.False(model.Load());
        WriteCharacter(folder);
        // A model whose first load failed keeps failing even after the files appear, and the
        // folder name is logged.
        Assert.False(model.Load());
        Assert.Contains("Character files could not be read (gone)", Log);
    }
}
