/*
 * Checks three areas of the game against known inputs. JimModel must read a binary model file
 * built here and reject a file with another magic. Ops sent through Net must reach their handlers
 * with their fields read in written order. Content must turn comma-separated config strings into
 * hold offsets. GameTest supplies Land, SpawnKeys, Engine and the local player.
 */
using System.IO;
using System.Linq;
using System.Text;
using JupiterIncident;
using TMPro;
using UnityEngine;
using Xunit;

public class RuleTests : GameTest
{
    [Fact]
    public void JimModel_LoadsAMadeFileAndRejectsAWrongMagic()
    {
        // The file lands in the working directory and is overwritten later in this test to check
        // the rejection path.
        string path = Path.GetFullPath("made.jim");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // F writes each float through BinaryWriter as four bytes, and S writes an int length
            // prefix followed by the UTF-8 bytes.
            void F(params float[] v)
            {
                foreach (float x in v)
                    w.Write(x);
            }
            void S(string s)
            {
                w.Write(s.Length);
                w.Write(Encoding.UTF8.GetBytes(s));
            }
            // The blocks after the magic follow the order JimModel.Load reads them, and the
            // assertions pin what each must decode to; the vertex floats span 1 in x and 2 in y,
            // so the bounds size is (1, 2, 0).
            w.Write(Encoding.ASCII.GetBytes("JIM1"));
            w.Write(3);
            F(0, 0, 0, 1, 0, 0, 0, 2, 0);
            F(0, 0, 1, 0, 0, 1, 0, 0, 1);
            F(0, 0, 1, 0, 0, 1);
            w.Write(0);
            w.Write(1);
            w.Write(1);
            F(1, 0.5f, 0, 1, 3);
            w.Write(3);
            w.Write(0);
            w.Write(1);
            w.Write(2);
            w.Write(1);
            S("root");
            w.Write(-1);
            F(0, 1, 0, 0, 0, 0, 1);
            // This puts 1 at indices 0, 5, 10 and 15 and 0 elsewhere, which is a 4×4 identity
            // matrix.
            F(Enumerable.Range(0, 16).Select(i => i % 5 == 0 ? 1f : 0f).ToArray());
            w.Write(1);
            S("Idle");
            F(30);
            w.Write(2);
            w.Write(1);
            F(0, 0, 0, 0, 0, 0, 1, 0, 1, 0, 0, 0, 0, 1);
        }
        var m = JimModel.Load(path, "made");
        Assert.Equal(3, m.Mesh.vertices.Length);
        Assert.True(m.Mesh.bounds.size == new Vector3(1f, 2f, 0f));
        Assert.Equal(new[] { 0, 1, 2 }, m.Mesh.GetTriangles(0));
        var sub = Assert.Single(m.Submeshes);
        Assert.True(sub.Emissive && sub.Colour.g == 0.5f && sub.EmissionStrength == 3f);
        Assert.True(m.Skinned && m.Bones[0].Name == "root" && m.Bones[0].Parent == -1 && m.Bones[0].LocalPosition == Vector3.up);
        var clip = m.Clips["Idle"];
        Assert.True(clip.Loop && clip.Frames == 2 && clip.Positions[1] == Vector3.up);
        Assert.Equal(1f / 30f, clip.Length, 5);
        // A different four-byte magic plus zero bytes must make Load throw InvalidDataException
        // instead of parsing.
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("JIM2\0\0\0\0"));
        Assert.Throws<InvalidDataException>(() => JimModel.Load(path, "bad"));
    }

    [Fact]
    public void Net_DeliversEachOpsFieldsInOrder()
    {
        Land("Marsh");
        var k = SpawnKeys(new Vector3(20f, -120f, -20f));
        // Each op's fields are written in the order its handler reads them, so one mismatch would
        // shift every later field.
        var w = Net.Begin(Op.EatEnemy);
        w.WriteValueSafe(k.NetworkObjectId);
        Net.SendToAll(w);
        Assert.Equal(KeysAI.Mode.Eating, k.CurrentMode);
        var at = new Vector3(3f, -120f, 4f);
        w = Net.Begin(Op.GrabStart);
        w.WriteValueSafe(k.NetworkObjectId);
        w.WriteValueSafe(1);
        w.WriteValueSafe(at);
        w.WriteValueSafe(90f);
        Net.SendToAll(w);
        Assert.True(k.transform.position == at);
        Assert.Equal(90f, k.transform.eulerAngles.y, 2);
        Assert.Same(k, Mate.inAnimationWithEnemy);
        w = Net.Begin(Op.BoxPlay);
        // The start time is 2.5 seconds in the past, and after one frame the Time label shows
        // whole seconds, so it reads 00:02.
        w.WriteValueSafe(Net.ServerTime - 2.5);
        Net.SendToAll(w);
        Engine.Frame();
        Assert.StartsWith("00:02 /", Object.FindObjectsOfType<TextMeshProUGUI>().Single(t => t.name == "Time").text);
        Vector3 from = new Vector3(1f, 2f, 3f), to = new Vector3(4f, 5f, 6f);
        w = Net.Begin(Op.LaserFire);
        w.WriteValueSafe(from);
        w.WriteValueSafe(to);
        w.WriteValueSafe(1);
        w.WriteValueSafe(0);
        Net.SendToAll(w);
        var beam = Object.FindObjectsOfType<LineRenderer>().Single();
        Assert.True(beam.GetPosition(0) == from && beam.GetPosition(1) == to);
        Assert.Equal(100 - ModConfig.LaserDamageToPlayers.Value, Me.health);
    }

    [Fact]
    public void HoldOffsets_ParseXyzAndReadGarbageAsZero()
    {
        // Missing or unparsable parts read as zero. "0.1, -0.2" has no z, "abc,5," gives 0, 5, 0,
        // and "garbage" gives all zeros.
        ModConfig.BodyHoldPos.Value = "0.1, -0.2";
        ModConfig.GunHoldRot.Value = "abc,5,";
        ModConfig.BoxHoldPos.Value = "garbage";
        Content.ApplyHoldOffsets();
        Assert.True(Content.BodyOAlgo.positionOffset == new Vector3(0.1f, -0.2f, 0f));
        Assert.True(Content.LaserGunItem.rotationOffset == new Vector3(0f, 5f, 0f));
        Assert.True(Content.BlackBoxItem.positionOffset == Vector3.zero);
    }
}
