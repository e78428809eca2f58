/*
 * Plays short sound effects that are generated as sample arrays on first request, turned into mono
 * 44.1 kHz AudioClips and cached by id or variant key. Each play call takes the next AudioSource
 * from a lazily built round-robin pool, configures it as positional or flat, then Shoot fetches or
 * synthesizes the clip and applies volume, priority and pitch jitter. Synthesize maps an id to one
 * of the generator functions, which fill a buffer sized by NewBuffer and mostly pass samples
 * through SoftClip. Footsteps first pick a surface variant by raycasting down and matching
 * keywords in collider and material names. All state is static and shared: the clip cache, the
 * voice pool and its index.
 */
using UnityEngine;
using System.Collections.Generic;

/// Procedural sound bank. Every effect is synthesized at runtime from primitive noise,
/// tones and envelopes — no audio files required.
///
/// Ids (pass to SunstoneAudio.Play or .Play2D):
///   shot_rifle / shot_smg / shot_dmr / shot_lmg / shot_enemy / shot_rpg, mortar_thunk,
///   reload, empty, click, hit, headshot, knife_swing, knife_hit, punch_swing, punch_hit,
///   footstep, pickup, buy, buy_fail, player_hurt, explosion(3),
///   bomb_beep, bomb_beep_fast, bomb_plant, bomb_defuse,
///   round_start, round_live, round_win, round_lose.
/// Variants: shot_*, footstep*, explosion, hit, reload and the bomb beeps keep 2-5 cached takes,
/// one picked at random per play.
public static class SunstoneAudio {
    /// <summary>
    /// Global multiplier applied in Shoot before clamping, so values above 1 only raise quiet
    /// sounds until the product reaches 1.
    /// </summary>
    public static float MasterVolume = 1.0f;
    const int SampleRate = 44100;
    /// <summary>
    /// Keyed by the variant key from GetClip, such as "hit_v1", or by the plain id when the id has
    /// one take, so each take is synthesized once and reused.
    /// </summary>
    static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
    /// <summary>
    /// Ids missing here, or with a count of 1 or less, use a single take; a count of 3 gives keys
    /// _v0 to _v2.
    /// </summary>
    static readonly Dictionary<string, int> VariantCounts = new Dictionary<string, int> {
        { "shot_rifle", 3 }, { "shot_smg", 3 }, { "shot_dmr", 3 }, { "shot_lmg", 3 }, { "shot_enemy", 3 },
        { "footstep", 4 }, { "footstep_sand", 5 }, { "footstep_stone", 4 }, { "footstep_wood", 4 },
        { "footstep_metal", 4 }, { "explosion", 3 }, { "hit", 2 }, { "reload", 2 },
        { "bomb_beep", 2 }, { "bomb_beep_fast", 2 }
    };
    static GameObject root;
    static AudioSource[] pool;
    static int poolIndex;

    /// <summary>
    /// Order matters because voices are shared: position and 3D settings are written before Shoot,
    /// which sets priority again and starts playback.
    /// </summary>
    public static void Play(string id, Vector3 position, float volume = 1f, float pitch = 1f, float pitchJitter = 0.04f) {
        AudioSource s = NextSource();
        if (s == null) return;
        s.transform.position = position;
        Configure3D(s, id);
        Shoot(s, id, volume, pitch, pitchJitter);
    }
    /// <summary>
    /// With the defaults (speed01 0.55, standing), volume is 0.20 + 0.26 × 0.55 = 0.343 and pitch
    /// 0.84 + 0.30 × 0.55 = 1.005; Shoot then scales volume by the footstep bus 1.18 to about 0.405
    /// and adds up to ±0.08 pitch.
    /// </summary>
    public static void PlayFootstep(Vector3 position, float speed01 = 0.55f, bool crouching = false) {
        speed01 = Mathf.Clamp01(speed01);
        string id = FootstepIdAt(position);
        float volume = crouching ? Mathf.Lerp(0.055f, 0.14f, speed01) : Mathf.Lerp(0.20f, 0.46f, speed01);
        float pitch = crouching ? Mathf.Lerp(0.72f, 0.88f, speed01) : Mathf.Lerp(0.84f, 1.14f, speed01);
        Play(id, position, volume, pitch, 0.08f);
    }
    public static void Play2D(string id, float volume = 1f, float pitch = 1f) {
        AudioSource s = NextSource();
        if (s == null) return;
        // A voice last used by Play still has spatialBlend 1, so it is forced back to 0 here for a
        // flat, non-positional sound.
        s.spatialBlend = 0.0f; s.priority = PriorityFor(id); s.reverbZoneMix = 0f;
        Shoot(s, id, volume, pitch, 0.0f);
    }

    /// <summary>
    /// An unknown id yields no clip and returns early, but the voice was still taken from the pool
    /// and configured by the caller.
    /// </summary>
    static void Shoot(AudioSource source, string id, float volume, float pitch, float pitchJitter) {
        AudioClip clip = GetClip(id);
        if (clip == null) return;
        source.clip = clip;
        source.volume = Mathf.Clamp01(volume * MasterVolume * BusVolume(id));
        // Random.Range with float bounds picks a value in the inclusive range, so a jitter of 0
        // leaves the pitch unchanged.
        source.pitch = pitch + Random.Range(-pitchJitter, pitchJitter);
        source.priority = PriorityFor(id);
        source.Play();
    }

    /// <summary>
    /// Checks run in order, so shot_rpg falls into the "shot" branch and gets the 5.5 to 118
    /// distance range; anything not matched gets 3 to 70 with the default spread of 18.
    /// </summary>
    static void Configure3D(AudioSource source, string id) {
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.dopplerLevel = 0f;
        source.spread = 18f;
        source.reverbZoneMix = 0f;
        source.priority = PriorityFor(id);
        if (id.StartsWith("footstep")) {
            source.minDistance = 0.75f; source.maxDistance = 18f; source.spread = 8f;
        } else if (id.StartsWith("shot") || id == "mortar_thunk") {
            source.minDistance = 5.5f; source.maxDistance = 118f; source.spread = 8f;
        } else if (id == "explosion") {
            source.minDistance = 11f; source.maxDistance = 150f; source.spread = 28f;
        } else if (id.StartsWith("bomb")) {
            source.minDistance = 2.2f; source.maxDistance = 42f; source.spread = 18f;
        } else {
            source.minDistance = 3f; source.maxDistance = 70f;
        }
    }

    /// <summary>
    /// Builds 44 child voices the first time, or again if the root object has been destroyed, for
    /// example by a scene unload.
    /// </summary>
    static AudioSource NextSource() {
        if (root == null) {
            root = new GameObject("Sunstone Audio Pool");
            pool = new AudioSource[44];
            for (int i = 0; i < pool.Length; i++) {
                GameObject go = new GameObject("Voice " + i);
                go.transform.SetParent(root.transform, false);
                pool[i] = go.AddComponent<AudioSource>();
                pool[i].playOnAwake = false;
                pool[i].dopplerLevel = 0f;
                pool[i].reverbZoneMix = 0f;
            }
        }
        // Pure round robin with no check for playing voices: the 45th request reuses voice 0 and
        // cuts off whatever it was playing.
        return pool[poolIndex++ % pool.Length];
    }

    /// <summary>
    /// First match wins, so every id starting with "shot", shot_rpg included, returns 0.86 before
    /// the explosion line is reached.
    /// </summary>
    static float BusVolume(string id) {
        if (id.StartsWith("footstep")) return 1.18f;
        if (id.StartsWith("shot")) return 0.86f;
        if (id == "explosion" || id == "mortar_thunk" || id == "shot_rpg") return 0.82f;
        if (id.StartsWith("bomb")) return 1.04f;
        if (id == "hit" || id == "headshot") return 0.90f;
        if (id == "click" || id == "buy" || id == "buy_fail" || id == "pickup") return 0.78f;
        if (id.StartsWith("round")) return 0.72f;
        return 1f;
    }

    /// <summary>
    /// Unity treats lower priority numbers as more important, so shots and explosions (96) sit
    /// above the default 128, and footsteps, hit feedback and bomb sounds rank higher still.
    /// </summary>
    static int PriorityFor(string id) {
        if (id.StartsWith("footstep")) return 72;
        if (id.StartsWith("bomb")) return 64;
        if (id == "player_hurt" || id == "hit" || id == "headshot") return 70;
        if (id.StartsWith("shot") || id == "explosion") return 96;
        return 128;
    }

    /// <summary>
    /// Picks a random take index before the cache lookup, so repeated plays rotate among takes
    /// while each take keeps its own fixed noise.
    /// </summary>
    static AudioClip GetClip(string id) {
        string variantKey = id;
        if (VariantCounts.TryGetValue(id, out int variants) && variants > 1) {
            variantKey = id + "_v" + Random.Range(0, variants);
        }
        // The null test also catches clips Unity has destroyed, which compare equal to null, so
        // they are rebuilt rather than returned.
        if (Clips.TryGetValue(variantKey, out AudioClip cached) && cached != null) return cached;
        // Variants differ only because each call to a generator draws fresh Random values; the
        // variant key itself is not passed in.
        float[] s = Synthesize(id);
        if (s == null) return null;
        // Created as a single-channel, non-streamed clip whose name is the cache key.
        AudioClip clip = AudioClip.Create(variantKey, s.Length, 1, SampleRate, false);
        clip.SetData(s, 0);
        Clips[variantKey] = clip;
        return clip;
    }

    /// <summary>
    /// Returns null for any id without a case, which GetClip turns into a silent no-op.
    /// </summary>
    static float[] Synthesize(string id) {
        switch (id) {
            case "shot_rifle": return Gunshot(0.14f, 45f, 165f, 1.05f);
            case "shot_smg": return Gunshot(0.09f, 62f, 230f, 0.9f);
            case "shot_dmr": return Gunshot(0.26f, 20f, 105f, 1.25f);
            case "shot_lmg": return Gunshot(0.12f, 50f, 140f, 1.1f);
            case "shot_enemy": return Gunshot(0.12f, 52f, 200f, 0.80f);
            case "shot_rpg": return RpgLaunch();
            case "mortar_thunk": return MortarThunk();
            case "explosion": return Explosion();
            case "reload": return Reload();
            case "empty": return Click(0.03f, 2600f, 0.5f);
            case "click": return Click(0.03f, 1200f, 0.6f);
            case "hit": return Ping(0.06f, 1050f, 0.6f);
            case "headshot": return Ping(0.08f, 1500f, 0.7f);
            case "footstep": return Footstep();
            case "footstep_sand": return FootstepSand();
            case "footstep_stone": return FootstepStone();
            case "footstep_wood": return FootstepWood();
            case "footstep_metal": return FootstepMetal();
            case "knife_swing": return Swish(0.16f, 2600f, 0.45f);
            case "knife_hit": return MeleeImpact(0.14f, 900f, true);
            case "punch_swing": return Swish(0.20f, 1400f, 0.40f);
            case "punch_hit": return MeleeImpact(0.18f, 180f, false);
            case "pickup": return Arpeggio(new float[] { 660f, 990f }, 0.11f, 0.50f);
            case "buy": return Arpeggio(new float[] { 560f, 720f, 920f }, 0.055f, 0.46f);
            case "buy_fail": return Arpeggio(new float[] { 240f, 190f }, 0.07f, 0.52f);
            case "player_hurt": return Hurt();
            case "bomb_beep": return BombBeep(0.12f, 880f, 0.46f);
            case "bomb_beep_fast": return BombBeep(0.08f, 1320f, 0.55f);
            case "bomb_plant": return BombAction(0.42f, 760f);
            case "bomb_defuse": return BombAction(0.34f, 1180f);
            case "round_start": return Arpeggio(new float[] { 523f, 659f, 784f }, 0.10f, 0.55f);
            case "round_live": return Arpeggio(new float[] { 784f, 1046f }, 0.09f, 0.60f);
            case "round_win": return Arpeggio(new float[] { 523f, 659f, 784f, 1046f }, 0.13f, 0.65f);
            case "round_lose": return Arpeggio(new float[] { 392f, 330f, 262f }, 0.16f, 0.60f);
        }
        return null;
    }

    // ------------------------------------------------------------ synthesis

    static float[] NewBuffer(float seconds, out int n) {
        // Rounds up so a duration is never truncated; 0.5 s gives exactly 22,050 samples.
        n = Mathf.CeilToInt(seconds * SampleRate);
        return new float[n];
    }

    // Layered gunshot: filtered noise crack + low thump.
    static float[] Gunshot(float duration, float noiseDecay, float thumpHz, float gain) {
        float[] s = NewBuffer(duration, out int n);
        float low = 0f;
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // White noise in -1..1 with an exponential fade; for the rifle, e^(-45t) falls to
            // about 0.002 by the end at 0.14 s.
            float raw = (Random.value * 2f - 1f) * Mathf.Exp(-t * noiseDecay);
            // One-pole low-pass with coefficient 0.55, softening the crack while keeping most of
            // its brightness.
            low += 0.55f * (raw - low);
            // The thump fades at 0.7 times the noise rate, so the tonal body outlasts the crack.
            float thump = Mathf.Sin(2f * Mathf.PI * thumpHz * t) * Mathf.Exp(-t * noiseDecay * 0.7f) * 0.8f;
            s[i] = SoftClip((low * 1.6f + thump) * gain);
        }
        return s;
    }

    // RPG launch whoosh: filtered noise swell + rumble.
    static float[] RpgLaunch() {
        float[] s = NewBuffer(0.55f, out int n);
        float low = 0f;
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // Linear 40 ms rise multiplied by an e^(-6.5t) fall, so the launch swells in instead
            // of starting with a click.
            float env = Mathf.Clamp01(t / 0.04f) * Mathf.Exp(-t * 6.5f);
            float raw = Random.value * 2f - 1f;
            // A much lower coefficient than the gunshot filter, leaving a darker rushing noise.
            low += 0.12f * (raw - low);
            float whoosh = low * 2.2f * env;
            // The Lerp argument uses t directly and the buffer ends at 0.55 s, so it only slides
            // from 85 down to about 63.
            float rumble = Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(85f, 45f, t) * t) * env * 0.9f;
            s[i] = SoftClip(whoosh + rumble);
        }
        return s;
    }

    // Mortar impact thunk: low tone + filtered noise burst.
    static float[] MortarThunk() {
        float[] s = NewBuffer(0.30f, out int n);
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            float tone = Mathf.Sin(2f * Mathf.PI * 88f * t) * Mathf.Exp(-t * 16f);
            float noise = (Random.value * 2f - 1f) * Mathf.Exp(-t * 220f) * 0.6f;
            s[i] = SoftClip((tone + noise) * 1.1f);
        }
        return s;
    }

    // Explosion: deep filtered boom with rumble tail.
    static float[] Explosion() {
        float[] s = NewBuffer(1.1f, out int n);
        float low = 0f, rumble = 0f;
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // Random walk clamped to ±1 rather than fresh white noise, which concentrates energy
            // in low frequencies for the rumble.
            rumble = Mathf.Clamp(rumble + (Random.value * 2f - 1f) * 0.045f, -1f, 1f);
            low += 0.20f * (rumble - low);
            float boom = low * 3.0f * Mathf.Exp(-t * 3.6f);
            float tone = Mathf.Sin(2f * Mathf.PI * 54f * t) * Mathf.Exp(-t * 4.5f) * 0.9f;
            s[i] = SoftClip(boom + tone);
        }
        return s;
    }

    // Reload: magazine click + rack.
    static float[] Reload() {
        float[] s = NewBuffer(0.36f, out int n);
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // ClickBurst is silent before its start time; at 3000/s decay a burst falls to about
            // e^-3 ≈ 0.05 within 1 ms, so each click is a sharp tick at 20 ms and 220 ms.
            float a = ClickBurst(t, 0.02f, 3000f);
            float b = ClickBurst(t, 0.22f, 2200f);
            s[i] = SoftClip((a + b) * 0.8f);
        }
        return s;
    }

    /// <summary>
    /// Shared by Reload and BombAction; it takes a fresh random sample on every call, so each
    /// sample of the burst is independent noise.
    /// </summary>
    static float ClickBurst(float t, float start, float decay) {
        if (t < start) return 0f;
        float u = t - start;
        return (Random.value * 2f - 1f) * Mathf.Exp(-u * decay);
    }

    /// <summary>
    /// Not soft-clipped; the peak stays at or below gain since the sine and envelope are both at
    /// most 1.
    /// </summary>
    static float[] Click(float duration, float freq, float gain) {
        float[] s = NewBuffer(duration, out int n);
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            s[i] = Mathf.Sin(2f * Mathf.PI * freq * t) * Mathf.Exp(-t * 160f) * gain;
        }
        return s;
    }

    static float[] Ping(float duration, float freq, float gain) {
        float[] s = NewBuffer(duration, out int n);
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // Decays at 70/s compared with 160/s in Click, so hit pings ring longer than interface
            // clicks.
            s[i] = Mathf.Sin(2f * Mathf.PI * freq * t) * Mathf.Exp(-t * 70f) * gain;
        }
        return s;
    }

    // Melee swing: high-passed noise whoosh with a swelling envelope.
    static float[] Swish(float duration, float brightness, float gain) {
        float[] s = NewBuffer(duration, out int n);
        float lp = 0f, prev = 0f;
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // Half-sine envelope over the full duration, squared below to give a slow swell and
            // fade.
            float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / duration));
            float raw = Random.value * 2f - 1f;
            // The Clamp01 factor scales the filter by brightness: 2600 Hz gives 2600 / 44100 × 8 ≈
            // 0.47, 1400 Hz about 0.25, and it feeds the difference of successive noise samples to
            // favour highs.
            float high = Mathf.Clamp01(brightness / SampleRate * 8f) * (lp + raw - prev);
            prev = raw; lp = high;
            s[i] = SoftClip(high * env * env * gain * 2.2f);
        }
        return s;
    }

    // Melee impact: thud for punch, metallic ring for knife.
    static float[] MeleeImpact(float duration, float freq, bool metallic) {
        float[] s = NewBuffer(duration, out int n);
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // Constant per call: the metallic knife rings longer (26/s) than the punch thud
            // (42/s).
            float decay = metallic ? 26f : 42f;
            float thud = Mathf.Sin(2f * Mathf.PI * freq * t) * Mathf.Exp(-t * decay);
            // Only the knife gets an inharmonic partial at 2.7 times the base frequency, 2430 Hz
            // for its 900 Hz hit.
            float harmonic = metallic ? Mathf.Sin(2f * Mathf.PI * freq * 2.7f * t) * Mathf.Exp(-t * 18f) * 0.4f : 0f;
            float click = Mathf.Sin(2f * Mathf.PI * 95f * t) * Mathf.Exp(-t * 30f) * (metallic ? 0.3f : 0.9f);
            float burst = (Random.value * 2f - 1f) * Mathf.Exp(-t * 90f) * 0.35f;
            s[i] = SoftClip((thud + harmonic + click + burst) * 0.85f);
        }
        return s;
    }

    // Footstep: soft low-passed noise scuff.
    static float[] Footstep() {
        float[] s = NewBuffer(0.10f, out int n);
        float lp = 0f;
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // The envelope is unclamped but stays in range because the last sample time is just
            // under 0.10 s; the output is not soft-clipped.
            float env = Mathf.Sin(Mathf.PI * t / 0.10f);
            float raw = Random.value * 2f - 1f;
            lp += 0.09f * (raw - lp);
            s[i] = lp * env * 1.6f;
        }
        return s;
    }

    static float[] FootstepSand() {
        float[] s = NewBuffer(0.16f, out int n);
        float lp = 0f;
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // Extra e^(-3t) decay and a lower filter coefficient make sand longer and duller than
            // the plain footstep.
            float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.16f)) * Mathf.Exp(-t * 3.0f);
            float raw = Random.value * 2f - 1f;
            lp += 0.055f * (raw - lp);
            s[i] = SoftClip(lp * env * 2.0f);
        }
        return s;
    }

    static float[] FootstepStone() {
        float[] s = NewBuffer(0.13f, out int n);
        float lp = 0f;
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            float tap = Mathf.Sin(2f * Mathf.PI * 145f * t) * Mathf.Exp(-t * 38f);
            // Noise fades faster than the 145 Hz tap, giving a short grit attack over a tonal
            // knock.
            float raw = (Random.value * 2f - 1f) * Mathf.Exp(-t * 52f);
            lp += 0.12f * (raw - lp);
            s[i] = SoftClip((tap * 0.55f + lp * 0.85f) * 0.9f);
        }
        return s;
    }

    static float[] FootstepWood() {
        float[] s = NewBuffer(0.15f, out int n);
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // Three sine partials at 92, 190 and 520 Hz, with higher partials fading faster so the
            // step ends on the low body.
            float knock = Mathf.Sin(2f * Mathf.PI * 190f * t) * Mathf.Exp(-t * 34f);
            float body = Mathf.Sin(2f * Mathf.PI * 92f * t) * Mathf.Exp(-t * 18f) * 0.45f;
            float crack = Mathf.Sin(2f * Mathf.PI * 520f * t) * Mathf.Exp(-t * 70f) * 0.16f;
            s[i] = SoftClip((knock + body + crack) * 0.78f);
        }
        return s;
    }

    static float[] FootstepMetal() {
        float[] s = NewBuffer(0.18f, out int n);
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // The 930 Hz ring fades more slowly than the 340 Hz clang, leaving a metallic tail.
            float clang = Mathf.Sin(2f * Mathf.PI * 340f * t) * Mathf.Exp(-t * 42f);
            float ring = Mathf.Sin(2f * Mathf.PI * 930f * t) * Mathf.Exp(-t * 20f) * 0.32f;
            float scrape = Mathf.Sin(2f * Mathf.PI * 120f * t) * Mathf.Exp(-t * 24f) * 0.4f;
            s[i] = SoftClip((clang + ring + scrape) * 0.68f);
        }
        return s;
    }

    // Player hurt: low pulse + noise.
    static float[] Hurt() {
        float[] s = NewBuffer(0.22f, out int n);
        float lp = 0f;
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            float env = Mathf.Exp(-t * 12f);
            float raw = Random.value * 2f - 1f;
            lp += 0.18f * (raw - lp);
            float knock = Mathf.Sin(2f * Mathf.PI * 96f * t) * Mathf.Exp(-t * 20f);
            // The shared e^(-12t) envelope multiplies both layers on top of the knock's own decay.
            s[i] = SoftClip((lp * 0.7f + knock * 0.55f) * env);
        }
        return s;
    }

    // Bomb countdown beep: tone with a slight overtone.
    static float[] BombBeep(float duration, float freq, float gain) {
        float[] s = NewBuffer(duration, out int n);
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // 8 ms linear attack avoids a click at onset; the overtone at 2.01 times the frequency
            // is slightly off an exact octave.
            float env = Mathf.Clamp01(t / 0.008f) * Mathf.Exp(-t * 18f);
            float tone = Mathf.Sin(2f * Mathf.PI * freq * t) + Mathf.Sin(2f * Mathf.PI * freq * 2.01f * t) * 0.35f;
            s[i] = SoftClip(tone * env * gain);
        }
        return s;
    }

    // Plant/defuse action: click + handling noise.
    static float[] BombAction(float duration, float freq) {
        float[] s = NewBuffer(duration, out int n);
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // Two handling clicks at 30 ms and 160 ms over a quiet decaying tone whose pitch
            // separates plant from defuse.
            float a = ClickBurst(t, 0.03f, 1800f);
            float b = ClickBurst(t, 0.16f, 1500f);
            float hold = Mathf.Sin(2f * Mathf.PI * freq * t) * Mathf.Exp(-t * 7f) * 0.18f;
            s[i] = SoftClip((a + b) * 0.5f + hold);
        }
        return s;
    }

    static string FootstepIdAt(Vector3 position) {
        // Casts from 0.8 above the foot straight down for 2.6 units, covering ground up to 1.8
        // below the given position, against all layers with triggers excluded.
        RaycastHit[] hits = Physics.RaycastAll(position + Vector3.up * 0.8f, Vector3.down, 2.6f, ~0, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so they are sorted nearest first and the
        // closest usable surface decides the sound.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits) {
            if (hit.collider == null || hit.collider.isTrigger) continue;
            // Skips faces whose normal is nearly horizontal, such as walls brushed by the ray,
            // keeping only surfaces that can be stood on.
            if (hit.normal.y < 0.18f) continue;
            // Player bodies and damageable targets are skipped so standing on or over them does
            // not change the footstep.
            var playerHealth = hit.collider.GetComponentInParent<SunstonePlayerHealth>();
            if (playerHealth != null) continue;
            var target = hit.collider.GetComponentInParent<DamageableTarget>();
            if (target != null) continue;
            string surface = SurfaceName(hit.collider);
            // Categories are tested metal, wood, stone, sand in that order, so a name holding both
            // "metal" and "plate" counts as metal; a hit matching no keyword falls through to the
            // next hit.
            if (surface.Contains("metal") || surface.Contains("tank") || surface.Contains("barrel") || surface.Contains("pipe")) return "footstep_metal";
            if (surface.Contains("wood") || surface.Contains("crate") || surface.Contains("box") || surface.Contains("door") ||
                surface.Contains("plank") || surface.Contains("pallet")) return "footstep_wood";
            if (surface.Contains("stone") || surface.Contains("tile") || surface.Contains("brick") || surface.Contains("concrete") ||
                surface.Contains("plaster") || surface.Contains("wall") || surface.Contains("ramp") || surface.Contains("stair") ||
                surface.Contains("plate")) return "footstep_stone";
            if (surface.Contains("sand") || surface.Contains("floor") || surface.Contains("terrain") || surface.Contains("dust")) return "footstep_sand";
        }
        // Sand is the fallback when nothing is hit or no hit matches a keyword.
        return "footstep_sand";
    }

    static string SurfaceName(Collider collider) {
        // Joins every name that could hint at the material so one keyword search covers collider,
        // object, physics material and render materials.
        string names = collider.name + " " + collider.gameObject.name;
        if (collider.sharedMaterial != null) names += " " + collider.sharedMaterial.name;
        // Searches up the hierarchy, so a collider on a child object can take its materials from a
        // parent renderer.
        Renderer renderer = collider.GetComponentInParent<Renderer>();
        if (renderer != null) {
            foreach (var material in renderer.sharedMaterials) {
                if (material != null) names += " " + material.name;
            }
        }
        // Lower-cased so keyword matching above ignores case.
        return names.ToLowerInvariant();
    }

    // Short note sequence — used for buy, pickup and round cues.
    static float[] Arpeggio(float[] notes, float noteLength, float gain) {
        // Adds a 0.12 s tail after the last note; buy with three 0.055 s notes gives 0.285 s,
        // about 12,569 samples.
        float[] s = NewBuffer(noteLength * notes.Length + 0.12f, out int n);
        for (int i = 0; i < n; i++) {
            float t = i / (float)SampleRate;
            // Clamped so samples in the tail keep playing the last note instead of indexing past
            // the array.
            int idx = Mathf.Min(notes.Length - 1, (int)(t / noteLength));
            // Time since the current note began; both the envelope and the sine phase restart at
            // each note, giving a 10 ms attack and then an e^(-9t) decay.
            float local = t - idx * noteLength;
            float env = Mathf.Clamp01(local / 0.01f) * Mathf.Exp(-local * 9f);
            s[i] = Mathf.Sin(2f * Mathf.PI * notes[idx] * local) * env * gain;
        }
        return s;
    }

    // Gentle cubic saturation for a warmer, less harsh peak. The input is held to -1..1 first,
    // where the curve still rises, so loud peaks flatten at ±2/3 instead of folding over.
    static float SoftClip(float x) { x = Mathf.Clamp(x, -1f, 1f); return x - x * x * x / 3f; }

}
