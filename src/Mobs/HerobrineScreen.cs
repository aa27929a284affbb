using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using GameNetcodeStuff;

namespace MineCompany.Mobs
{
    // TV static over the whole screen, driven by Fuzz (steady level) and Burst
    // (short spike). Lock() freezes the local player, turns the camera onto
    // Herobrine and plays the cave sound for a while. One global controller
    // with its own overlay canvas.
    public class HerobrineScreen : MonoBehaviour
    {
        private static HerobrineScreen instance;
        // Current static strength, 0..1.
        public static float Shown;
        private float want, lockUntil, burstUntil;
        private HerobrineAI lockOn;
        private Vector3 lockAt;
        private bool holding;

        private RawImage image;
        private Texture2D noise;
        private AudioSource hiss, voice;
        private float nextNoise;

        // True while the screen lock is running.
        public static bool Locked => instance != null && instance.lockUntil > Time.time;

        private static HerobrineScreen Get()
        {
            // Created lazily on the first call from any method and kept across scene loads.
            if (instance != null) return instance;
            var go = new GameObject("MineCompanyStatic");
            DontDestroyOnLoad(go);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // High sorting order keeps the overlay above other screen-space canvases.
            c.sortingOrder = 500;
            var img = new GameObject("Noise").AddComponent<RawImage>();
            img.transform.SetParent(go.transform, false);
            // The overlay must not swallow clicks on UI under it.
            img.raycastTarget = false;
            var rt = img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            instance = go.AddComponent<HerobrineScreen>();
            instance.image = img;
            // Small buffer, blown up with point filtering — reads as early-TV snow.
            instance.noise = new Texture2D(192, 108, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point };
            img.texture = instance.noise;
            img.enabled = false;
            instance.hiss = go.AddComponent<AudioSource>();
            instance.hiss.clip = McSounds.Static;
            instance.hiss.loop = true;
            instance.hiss.spatialBlend = 0f;  // 2D, heard everywhere.
            instance.hiss.volume = 0;
            instance.voice = go.AddComponent<AudioSource>();
            instance.voice.spatialBlend = 0f;
            return instance;
        }

        public static void Fuzz(float amount)
            => Get().want = Mathf.Max(Get().want, amount);
        public static void Burst(float seconds)
            => Get().burstUntil = Time.time + seconds;

        // Holds the local player facing Herobrine for the given time, with
        // static and the cave sound.
        public static void Lock(HerobrineAI h, float seconds)
        {
            var s = Get();
            s.lockOn = h;
            s.lockAt = h.eye.position;
            s.lockUntil = Time.time + seconds;
            HerobrineAI.PlayCave(s.voice);
            Plugin.Log.LogInfo("Herobrine: screen locked");
        }

        void LateUpdate()
        {
            var p = GameNetworkManager.Instance?.localPlayerController;
            bool lockedNow = lockUntil > Time.time && p != null && p.isPlayerControlled && !p.isPlayerDead;
            if (lockedNow)
            {
                // Follows Herobrine while he exists; if he is destroyed the last known eye
                // position stays the target.
                if (lockOn != null) lockAt = lockOn.eye.position;
                // The lock owns the player: body and look frozen while the
                // camera swings to him. Flags are cleared when it ends, also
                // if we die mid-lock.
                p.disableLookInput = p.disableMoveInput = holding = true;
                // A rate of 6 per second eases toward the target; at 60 fps each frame closes
                // about a tenth of the remaining angle.
                Aim(p, lockAt, 6f * Time.deltaTime);
            }
            else if (holding)
            {
                // Reached once when the lock expires, the player dies, or control is lost;
                // lockUntil is zeroed so Locked reports false at once.
                holding = false;
                lockUntil = 0;
                // If the local player is gone there is nothing to release, and holding is still
                // cleared.
                if (p != null) p.disableLookInput = p.disableMoveInput = false;
            }

            // Lock beats Burst, Burst beats Fuzz; the lock level wanders between 0.55 and 0.75.
            float target = lockedNow
                ? 0.55f + 0.2f * Mathf.PerlinNoise(Time.time * 6f, 0f)
                : burstUntil > Time.time ? 0.9f : want;
            // Fuzz is a per-frame request: callers must call it every frame they want static,
            // since it is cleared here after use and several callers in one frame keep the
            // highest.
            want = 0f;
            // Rises at 4 per second and falls at 1.5, so full static from zero takes about a
            // quarter second and fading from 0.9 takes about 0.6 seconds.
            Shown = Mathf.MoveTowards(Shown, target, Time.deltaTime * (target > Shown ? 4f : 1.5f));
            hiss.volume = Shown * 0.8f;
            if (Shown > 0.01f && !hiss.isPlaying) hiss.Play();
            else if (Shown <= 0.01f && hiss.isPlaying) hiss.Stop();

            image.enabled = Shown > 0.01f;
            if (image.enabled && Time.time > nextNoise)
            {
                // Regenerates at most every 0.04 s, about 25 times a second, whatever the frame
                // rate.
                nextNoise = Time.time + 0.04f;
                var px = noise.GetPixels32();
                byte v = (byte)(Mathf.Clamp01(Shown) * 255);
                for (int i = 0; i < px.Length; i++)
                {
                    byte g = (byte)Random.Range(0, 256);
                    // Alpha scales with the grey value, so dark specks sit at 55% and white ones
                    // at 100% of the current strength.
                    px[i] = new Color32(g, g, g, (byte)(v * (0.55f + 0.45f * g / 255f)));
                }
                noise.SetPixels32(px);
                noise.Apply(false);
            }
        }

        // Turns a player's body (yaw) and camera (pitch) to face a point.
        internal static void Aim(PlayerControllerB p, Vector3 at, float t = 1f)
        {
            var cam = p.gameplayCamera.transform;
            Vector3 d = at - cam.position;
            Vector3 flat = d; flat.y = 0;
            // Skips yaw when the target is almost straight above or below, where LookRotation has
            // no usable direction.
            if (flat.sqrMagnitude > 0.001f)
                p.transform.rotation = Quaternion.Slerp(p.transform.rotation,
                    Quaternion.LookRotation(flat), Mathf.Clamp01(t));
            // Positive cameraUp looks down, hence the minus; clamped to 80 degrees up and 60 down.
            float pitch = -Mathf.Atan2(d.y, flat.magnitude) * Mathf.Rad2Deg;
            p.cameraUp = Mathf.Lerp(p.cameraUp, Mathf.Clamp(pitch, -80f, 60f), Mathf.Clamp01(t));
            cam.localEulerAngles = new Vector3(p.cameraUp, cam.localEulerAngles.y,
                cam.localEulerAngles.z);
        }

    }
}
