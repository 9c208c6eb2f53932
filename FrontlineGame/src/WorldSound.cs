using System;
using System.Threading.Tasks;
using UnityEngine;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;

namespace Frontline.Game
{
    // Every shot, hit, capture and threshold is already a sim event; this
    // class plays them through the voice pool with distance falloff, and
    // keeps the ambient layers (wind, artillery, jets, music) running. None of
    // it touches the sim.
    public sealed class WorldSound : MonoBehaviour
    {
        const int Voices = 12;
        // Shortest time between plays of one sound; the capture counter
        // otherwise sounds like a gatling on every big flip.
        static readonly float[] MinGap =
        {
            0.18f, // TankShot
            0.30f, // Autocannon
            0.25f, // Howitzer
            0.15f, // Impact
            0.12f, // Explosion
            0.10f, // AirBurst
            0.20f, // SamLaunch
        };
        /// <summary>
        /// Base loudness per WorldSfx, indexed the same way as MinGap.
        /// </summary>
        static readonly float[] Gain = { 0.8f, 0.5f, 0.9f, 0.55f, 1.0f, 0.7f, 0.6f };

        static WorldSound _instance;
        readonly AudioSource[] _voices = new AudioSource[Voices];
        readonly AudioLowPassFilter[] _filters = new AudioLowPassFilter[Voices];
        readonly float[] _voiceEnd = new float[Voices];
        AudioClip[] _shots;
        readonly AudioSource[] _loops = new AudioSource[WorldSynth.LoopCount];
        readonly float[] _loopLevel = new float[WorldSynth.LoopCount];
        Task<float[][]> _synth;
        /// <summary>
        /// Start far in the past, so the first play of each sound is never held back by MinGap.
        /// </summary>
        readonly float[] _lastPlayed = new float[WorldSynth.ShotCount];

        // Test hooks: proof that sounds fire, and at what volume.
        public static readonly int[] Requested = new int[WorldSynth.ShotCount];
        public static readonly int[] Played = new int[WorldSynth.ShotCount];
        public static readonly float[] MaxLoop = new float[WorldSynth.LoopCount];

        // The sliders in the settings screen drive these every frame.
        public static float WorldVolume { get { return Mathf.Clamp01(GameSettings.Get("world", 60) / 100f); } }
        public static float MusicVolume { get { return Mathf.Clamp01(GameSettings.Get("music", 40) / 100f); } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_instance != null) return;
            UiSound.Init();
            var go = new GameObject("WorldSound");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<WorldSound>();
        }

        // Runs on a worker thread.
        static float[][] SynthesizeAll()
        {
            var all = new float[WorldSynth.ShotCount + WorldSynth.LoopCount][];
            for (int i = 0; i < WorldSynth.ShotCount; i++) all[i] = WorldSynth.Shot((WorldSfx)i);
            for (int i = 0; i < WorldSynth.LoopCount; i++) all[WorldSynth.ShotCount + i] = WorldSynth.Loop((WorldLoop)i);
            return all;
        }

        void Awake()
        {
            for (int i = 0; i < Voices; i++)
            {
                var go = new GameObject("voice" + i);
                go.transform.SetParent(transform, false);
                _voices[i] = go.AddComponent<AudioSource>();
                _voices[i].playOnAwake = false;
                _voices[i].spatialBlend = 0f; // 2D, panned in code
                _filters[i] = go.AddComponent<AudioLowPassFilter>();
            }
            for (int i = 0; i < _lastPlayed.Length; i++) _lastPlayed[i] = -10f;
            // Synthesis runs off the main thread; Update polls the task and builds clips only
            // after it completes, since AudioClip must be created on the main thread.
            _synth = Task.Run(SynthesizeAll);
        }

        void CreateClips()
        {
            float[][] all = _synth.Result;
            _synth = null;
            _shots = new AudioClip[WorldSynth.ShotCount];
            for (int i = 0; i < WorldSynth.ShotCount; i++)
            {
                _shots[i] = AudioClip.Create("world-" + ((WorldSfx)i).ToString().ToLowerInvariant(),
                                             all[i].Length, 1, WorldSynth.ShotRate, false);
                _shots[i].SetData(all[i], 0);
            }

            // Loops are synthesized at half the one-shot sample rate.
            for (int i = 0; i < WorldSynth.LoopCount; i++)
            {
                float[] s = all[WorldSynth.ShotCount + i];
                var clip = AudioClip.Create("loop-" + ((WorldLoop)i).ToString().ToLowerInvariant(),
                                            s.Length, 1, WorldSynth.LoopRate, false);
                clip.SetData(s, 0);
                _loops[i] = gameObject.AddComponent<AudioSource>();
                _loops[i].playOnAwake = false;
                _loops[i].spatialBlend = 0f;
                _loops[i].loop = true;
                _loops[i].clip = clip;
                _loops[i].volume = 0f;
                // Loops start here at volume 0, so SetLoop only ever changes their volume.
                _loops[i].Play(); // loops run forever; volume 0 is silence, not a mute
            }
        }

        GameController _game;
        CameraController _camera;

        bool FindScene()
        {
            if (_game == null) _game = FindAnyObjectByType<GameController>();
            if (_camera == null) _camera = FindAnyObjectByType<CameraController>();
            return _game != null && _camera != null && _game.Sim != null;
        }

        bool Running
        {
            get
            {
                return !_game.Paused
                    && !MainMenu
                    && !(MenuSystem.Instance != null && MenuSystem.Instance.Open);
            }
        }

        static bool MainMenu { get { return MenuSystem.Instance != null && MenuSystem.Instance.MainOpen; } }

        public static void PlayAt(WorldSfx kind, Vector2 pos, float gain = 1f)
        {
            Play(kind, pos, gain, false);
        }

        // Batchmode proof that the voice pool and scene lookup work at all: runs
        // once per sound with force, then reports how many voices are busy.
        public static int SelfTest()
        {
            WorldSound w = _instance;
            if (w == null || !w.FindScene()) return -1;
            for (int i = 0; i < WorldSynth.ShotCount; i++) Play((WorldSfx)i, w._camera.Center, 1f, true);
            int busy = 0;
            foreach (var v in w._voices) if (v.isPlaying) busy++;
            return busy;
        }

        static void Play(WorldSfx kind, Vector2 pos, float gain, bool force)
        {
            WorldSound w = _instance;
            int k = (int)kind;
            Requested[k]++;
            if (w == null || w._shots == null || !w.FindScene()) return;
            if (!force && !w.Running) return;

            float now = Time.unscaledTime;
            // Cooldown is per sound kind, not per position, so one cannon far away can hide a near
            // one fired within 0.18 s.
            if (!force && now - w._lastPlayed[k] < MinGap[k]) return;

            Vector2 off = pos - w._camera.Center;
            float height = Mathf.Max(0.1f, w._camera.ViewHeightKm);
            float dist = off.magnitude / height;    // 0 at center, 1 at the screen edge
            // At the screen edge (dist 1), falloff = 1/2.7 ≈ 0.37; at twice that distance it is
            // about 0.13.
            float falloff = 1f / (1f + 1.7f * dist * dist);
            // Zoomed far out, each sound is quieter; a whole-map view would
            // otherwise sound crowded.
            float zoom = height <= 12f ? 1f : Mathf.Clamp(Mathf.Sqrt(12f / height), 0.15f, 1f);
            float level = WorldVolume * Gain[k] * gain * falloff * zoom;
            // Drops sounds too quiet to hear before they take a voice or reset the cooldown.
            if (level < 0.004f) return;

            w._lastPlayed[k] = now;
            Played[k]++;

            // Take a free voice, else the one that ends soonest.
            int idx = 0;
            for (int i = 0; i < Voices; i++)
            {
                // The first free voice wins at once; otherwise idx ends on the voice with the
                // earliest end time, which gets cut off.
                if (w._voiceEnd[i] <= now) { idx = i; break; }
                if (w._voiceEnd[i] < w._voiceEnd[idx]) idx = i;
            }

            float yaw = View3D.Instance != null ? View3D.Instance.Yaw * Mathf.Deg2Rad : 0f;
            var src = w._voices[idx];
            src.Stop();
            src.clip = w._shots[k];
            src.volume = Mathf.Clamp01(level);
            src.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
            // The offset is rotated by the camera yaw so left and right follow the screen, then
            // held to 75% of full pan.
            src.panStereo = Mathf.Clamp((off.x * Mathf.Cos(yaw) - off.y * Mathf.Sin(yaw))
                                        / (height * 0.9f), -1f, 1f) * 0.75f;
            // Distant or zoomed-out sounds lose their highs: cutoff runs from 1200 Hz at silence
            // up to 20 kHz at full level.
            w._filters[idx].cutoffFrequency = Mathf.Lerp(1200f, 20000f, falloff * zoom);
            // A higher pitch shortens playback, so the end time is the clip length divided by
            // pitch.
            w._voiceEnd[idx] = now + w._shots[k].length / src.pitch;
            src.Play();
        }

        // The whole world around the camera: unit activity for the battle
        // bed, wars for the music.
        float _nextScan;
        float _battle;
        bool _atWar;

        void Scan()
        {
            Frontline.Core.Sim.Simulation sim = _game.Sim;
            Vector2 c = _camera.Center;
            float height = Mathf.Max(0.1f, _camera.ViewHeightKm);
            float battle = 0;
            foreach (Unit u in sim.Units)
            {
                if (u.Destroyed || u.State != UnitState.Engaged) continue;
                if (!_game.CanSee(u)) continue;
                float dist = (MapCoords.ToUnity(u.Position) - c).magnitude / height;
                battle += 1f / (1f + 1.7f * dist * dist);
            }
            // About three fully weighted fights at the center saturate the battle level at 1.
            _battle = Mathf.Clamp01(battle / 3f);

            var own = new CountryId(_game.PlayerCountry);
            _atWar = false;
            // Only whether the player is at war with any other country counts here, not where the
            // war is fought.
            for (int i = 0; i < sim.World.Countries.Count && !_atWar; i++)
                if (i != own.Value && sim.Diplomacy.AtWar(own, new CountryId(i))) _atWar = true;
        }

        void Update()
        {
            if (_shots == null)
            {
                if (_synth == null || !_synth.IsCompleted) return;
                CreateClips();
            }
            float world = WorldVolume;
            float music = MusicVolume * 0.6f;

            float wind = 0, rumble = 0, jet = 0;
            bool war = false;

            if (FindScene() && !MainMenu)
            {
                if (Time.unscaledTime >= _nextScan)
                {
                    // Scanning every unit runs at most about three times a second, not once per
                    // frame.
                    _nextScan = Time.unscaledTime + 0.3f;
                    Scan();
                }

                // The wind belongs to the 3D view; the flat map is quiet by
                // comparison.
                float blend = View3D.Instance != null ? View3D.Instance.Blend : 0f;
                float height = _camera.ViewHeightKm;
                float zoom = height <= 12f ? 1f
                           : Mathf.Clamp(Mathf.Pow(12f / height, 0.25f), 0.35f, 1f);
                wind = world * 0.30f * blend;

                if (Running)
                {
                    // Artillery rumble follows the fighting near the camera and
                    // fades as the view zooms out.
                    rumble = world * 0.55f * _battle * zoom * (1f - 0.4f * blend);
                    if (View3D.Active && View3D.Instance.WingsDrawn > 0) jet = world * 0.35f;
                }

                war = _atWar;
            }

            SetLoop(WorldLoop.Wind, wind, 0.5f);
            SetLoop(WorldLoop.Rumble, rumble, 0.6f);
            SetLoop(WorldLoop.Jet, jet, 0.5f);
            // One music stem at a time, never mixed; fades last a few seconds.
            SetLoop(WorldLoop.MusicCalm, war ? 0f : music, 0.25f);
            // Switching stems fades one out and the other in at 0.25 per second, so a full
            // crossfade from level 0.6 takes about 2.4 s.
            SetLoop(WorldLoop.MusicWar, war ? music : 0f, 0.25f);
        }

        void SetLoop(WorldLoop loop, float target, float perSecond)
        {
            int i = (int)loop;
            // Unscaled time keeps fades moving while the game is paused.
            _loopLevel[i] = Mathf.MoveTowards(_loopLevel[i], target, perSecond * Time.unscaledDeltaTime);
            _loops[i].volume = _loopLevel[i];
            // MaxLoop records the peak level each loop ever reached, for tests.
            if (_loopLevel[i] > MaxLoop[i]) MaxLoop[i] = _loopLevel[i];
        }

        // Dev: render every sound to wav so it can be listened to without a mixer.
        public static void DumpWavs(string dir)
        {
            System.IO.Directory.CreateDirectory(dir);
            for (int i = 0; i < WorldSynth.ShotCount; i++)
                UiSound.WriteWav(System.IO.Path.Combine(dir, "world-" + ((WorldSfx)i).ToString().ToLowerInvariant() + ".wav"),
                                 WorldSynth.Shot((WorldSfx)i), WorldSynth.ShotRate);
            for (int i = 0; i < WorldSynth.LoopCount; i++)
                UiSound.WriteWav(System.IO.Path.Combine(dir, "loop-" + ((WorldLoop)i).ToString().ToLowerInvariant() + ".wav"),
                                 WorldSynth.Loop((WorldLoop)i), WorldSynth.LoopRate);
        }
    }
}
