/*
 * Adds a small red status light to the box. The light blinks until the box is marked played. When
 * someone picks the box up, the box reports its own network id to the host, unless it or the event
 * already counts as played. The played flag is saved and loaded as 1 or 0.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace JupiterIncident;

public class BlackBoxItem : GrabbableObject
{
    public bool played;

    private Light statusLight;
    private float blink;

    public override void Start()
    {
        base.Start();
        var lightGo = new GameObject("StatusLight");
        lightGo.transform.SetParent(transform, false);
        // The light is parented without keeping world position, so this offset is relative to the
        // box.
        lightGo.transform.localPosition = new Vector3(0.12f, 0.1f, 0.12f);
        statusLight = lightGo.AddComponent<Light>();
        statusLight.type = LightType.Point;
        statusLight.color = new Color(1f, 0.08f, 0.04f);
        statusLight.range = 1.2f;
        statusLight.intensity = 0f;
    }

    public override void Update()
    {
        base.Update();
        if (statusLight == null) return;
        blink += Time.deltaTime;
        // The timer wraps every 1.2 s and the light stays on for the first 0.15 s of each cycle.
        // At blink = 2.5, 2.5 % 1.2 = 0.1, so the light is lit.
        bool on = !played && blink % 1.2f < 0.15f;
        statusLight.intensity = on ? 6f : 0f;
    }

    public override void GrabItem()
    {
        base.GrabItem();
        // Both checks stop a second pickup message once the recording has played, whether locally
        // or event-wide.
        if (played || JupiterEvent.BoxPlayed) return;
        var w = Net.Begin(Op.BoxPickedUp);
        ulong id = NetworkObjectId;
        w.WriteValueSafe(ref id);
        Net.SendToHost(w);
    }

    /// <summary>
    /// Only 0 and 1 are written. On load, any value other than 1 reads as not played.
    /// </summary>
    public override int GetItemDataToSave() => played ? 1 : 0;

    public override void LoadItemSaveData(int saveData)
    {
        played = saveData == 1;
    }
}
