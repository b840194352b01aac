using UnityEngine;

namespace JupiterIncident;

public class KeysAnimator : MonoBehaviour
{
    // Public so Instantiate carries them into each spawned Keys; the bone refs are remapped to
    // the copy's own bones and the model is found again by name in Awake.
    public string modelName;
    public Transform[] bones;

    private JimModel model;
    private JimModel.Clip loopClip;
    private float loopTime;
    private float loopSpeed = 1f;
    private JimModel.Clip shot;
    private float shotTime;
    private bool holdShot;

    void Awake()
    {
        if (ModAssets.Keys != null && ModAssets.Keys.Name == modelName)
        {
            model = ModAssets.Keys;
        }
    }

    public void Build(JimModel m)
    {
        if (m == null)
        {
            return;
        }
        model = m;
        modelName = m.Name;
        bones = new Transform[m.Bones.Count];
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i] = new GameObject(m.Bones[i].Name).transform;
        }
        var smr = gameObject.AddComponent<SkinnedMeshRenderer>();
        // Parents are set in a second pass, so a bone may name a parent that comes later in the
        // file.
        for (int i = 0; i < bones.Length; i++)
        {
            JimModel.Bone b = m.Bones[i];
            bones[i].SetParent(b.Parent < 0 ? transform : bones[b.Parent], false);
            bones[i].localPosition = b.LocalPosition;
            bones[i].localRotation = b.LocalRotation;
            if (b.Parent < 0)
            {
                smr.rootBone = bones[i];
            }
        }
        smr.sharedMesh = m.Mesh;
        smr.bones = bones;
        gameObject.AddComponent<MaterialBinder>().Init(m, 0.25f);
    }

    public void SetLoop(string name, float speed)
    {
        if (model == null || !model.Clips.TryGetValue(name, out JimModel.Clip c))
        {
            return;
        }
        if (c != loopClip)
        {
            loopClip = c;
            loopTime = 0f;
        }
        loopSpeed = speed;
    }

    public void PlayOneShot(string name, bool loop = false)
    {
        if (model == null || !model.Clips.TryGetValue(name, out JimModel.Clip c))
        {
            return;
        }
        shot = c;
        shotTime = 0f;
        holdShot = loop;
    }

    void Update()
    {
        if (model == null)
        {
            return;
        }
        if (shot != null)
        {
            shotTime += Time.deltaTime;
            if (!holdShot && shotTime >= shot.Length)
            {
                shot = null;
            }
        }
        if (shot != null)
        {
            Sample(shot, shotTime);
        }
        else if (loopClip != null)
        {
            // The loop stands still while a one-shot plays and resumes where it was.
            loopTime += Time.deltaTime * loopSpeed;
            Sample(loopClip, loopTime);
        }
    }

    private void Sample(JimModel.Clip c, float t)
    {
        // Loop clips wrap; others stop on their last frame.
        float f = c.Length <= 0f ? 0f : (c.Loop ? t % c.Length : Mathf.Min(t, c.Length)) * c.Fps;
        int a = Mathf.Min((int)f, c.Frames - 1);
        int b = Mathf.Min(a + 1, c.Frames - 1);
        float k = f - a;
        int n = bones.Length;
        for (int i = 0; i < n; i++)
        {
            bones[i].localPosition = Vector3.Lerp(c.Positions[a * n + i], c.Positions[b * n + i], k);
            bones[i].localRotation = Quaternion.Slerp(c.Rotations[a * n + i], c.Rotations[b * n + i], k);
        }
    }
}
