using MineCompany.Mobs;
using UnityEngine;

namespace MineCompany.Nether;

/// <summary>
/// A fortress lamp, lit while the power is on, and flickering out when a blaze comes close.
/// </summary>
internal class FortressLamp : MonoBehaviour
{
    public Light Light;
    /// <summary>The block the lantern is carved into, lit and dark sharing one mesh.</summary>
    public Renderer Block;
    private bool powered = true, shown = true;
    private float next;

    internal bool Powered => powered;

    /// <summary>
    /// Power switches reach the lamp through this event; until the first one fires, powered stays
    /// true.
    /// </summary>
    private void Start() => RoundManager.Instance?.onPowerSwitch.AddListener(Power);
    private void OnDestroy() => RoundManager.Instance?.onPowerSwitch.RemoveListener(Power);

    private void Power(bool on)
    {
        powered = on;
        Show(Lit());
    }

    // Re-read a few times a second at an uneven beat, so a nearby blaze makes the lamp flicker.
    private void Update()
    {
        if (Time.time < next) return;
        // The uneven 60 to 140 ms gap keeps the lamps from flickering in step with one another.
        next = Time.time + Random.Range(0.06f, 0.14f);
        Show(Lit());
    }

    /// <summary>
    /// Lit: the power's on, and no blaze is within <see cref="OutWithin"/>. Between that and <see cref="FlickerFrom"/>
    /// the lamp flickers, more often the closer the blaze is.
    /// </summary>
    internal bool Lit()
    {
        if (!powered) return false;
        if (!Plugin.BlazeHuntsLight || BlazeAI.All.Count == 0) return true;
        var near = BlazeAI.Nearest(transform.position);
        if (near < OutWithin) return false;
        // Between 16 m and 10 m the chance of going dark rises in a straight line: at 16 m it is
        // 5%, at 13 m it is 20%, and at 10 m it is 35%.
        return near > FlickerFrom || Random.value > 0.3f * (1 - (near - OutWithin) / (FlickerFrom - OutWithin)) + 0.05f;
    }

    private void Show(bool on)
    {
        // The light's own state is checked as well, because something else may have switched the
        // Light off while shown stayed the same.
        if (on == shown && (Light == null || Light.enabled == on)) return;
        shown = on;
        if (Light != null) Light.enabled = on;
        if (Block != null) Block.sharedMaterial = on ? FortressTiles.Glowstone : FortressTiles.GlowstoneOff;
    }

    /// <summary>A blaze makes the lamp flicker from 16 m, and puts it out within 10.</summary>
    public const float FlickerFrom = 16, OutWithin = 10;
}
