/*
 * Starts a Windows Forms game window and supplies its building blocks: a 3D vector with a camera
 * transform and perspective projection, a sound engine that builds short 16-bit mono WAV clips in
 * memory, and the duck, egg and particle simulation objects. Each frame, a duck is stepped with a
 * shared Random and the shared egg and particle lists; it appends eggs when an adult female lays
 * and ripple particles while swimming. SoundEngine.Init must run before any Play method makes
 * sound, because until then every player is null and the Play methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Media;

namespace EternalDuckHunt3D
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks until the form closes, so Main returns only when the game window is gone.
            Application.Run(new GameForm());
        }
    }

    // --- ВЕКТОРНАЯ АЛГЕБРА И ПРОЕКЦИЯ 3D ---
    public struct Vec3
    {
        public float X, Y, Z;
        public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator *(Vec3 a, float d) => new Vec3(a.X * d, a.Y * d, a.Z * d);

        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vec3 Normalize()
        {
            float len = Length();
            // Vectors shorter than 0.0001 give the zero vector instead of a huge or non-finite
            // result from dividing by a near-zero length.
            return len > 0.0001f ? new Vec3(X / len, Y / len, Z / len) : new Vec3(0, 0, 0);
        }

        public Vec3 ToCameraSpace(Vec3 camPos, float camYaw, float camPitch)
        {
            // The point is first made relative to the camera, so both rotations turn it about the
            // camera position rather than the world origin.
            float dx = X - camPos.X, dy = Y - camPos.Y, dz = Z - camPos.Z;

            // Rotating by the yaw and then the pitch undoes the camera's orientation: a positive
            // yaw turns the view towards +X and a positive pitch looks up. Yaw is applied before
            // pitch, so swapping the two blocks changes the result whenever both are nonzero.
            float cYaw = (float)Math.Cos(camYaw), sYaw = (float)Math.Sin(camYaw);
            float x1 = dx * cYaw - dz * sYaw;
            float z1 = dx * sYaw + dz * cYaw;

            float cPitch = (float)Math.Cos(camPitch), sPitch = (float)Math.Sin(camPitch);
            float y2 = dy * cPitch - z1 * sPitch;
            float z2 = dy * sPitch + z1 * cPitch;

            return new Vec3(x1, y2, z2);
        }

        /// <summary>
        /// The 650 acts as a focal length in pixels and the screen Y is flipped because
        /// camera-space Y points up. For example, (1, 0, 10) on an 800x600 screen lands at x = 400
        /// + 0.1 * 650 = 465, y = 300. The divide needs Z above zero, which Project checks before
        /// calling.
        /// </summary>
        public static PointF ProjectFromCameraSpace(Vec3 camSpacePt, int screenW, int screenH)
        {
            float fov = 650f;
            float sx = screenW / 2.0f + (camSpacePt.X / camSpacePt.Z) * fov;
            float sy = screenH / 2.0f - (camSpacePt.Y / camSpacePt.Z) * fov;
            return new PointF(sx, sy);
        }

        public PointF Project(Vec3 camPos, float camYaw, float camPitch, int screenW, int screenH, out float depth)
        {
            Vec3 c = ToCameraSpace(camPos, camYaw, camPitch);
            depth = c.Z;
            // Points within 0.5 of the camera or behind it get a far off-screen point, while depth
            // still reports the real Z.
            if (c.Z <= 0.5f) return new PointF(-9999f, -9999f);
            return ProjectFromCameraSpace(c, screenW, screenH);
        }
    }

    // --- ЗВУКОВОЙ ДВИЖОК (16-Bit PCM WAV GENERATOR) ---
    public static class SoundEngine
    {
        /// <summary>
        /// Each player is built once by Init and holds its finished WAV in memory, so a Play call
        /// only replays it.
        /// </summary>
        private static SoundPlayer _shotgunPlayer;
        private static SoundPlayer _quackPlayer;
        private static SoundPlayer _eggCrackPlayer;
        private static SoundPlayer _reloadPlayer;
        public static bool Enabled = true;

        public static void Init()
        {
            _shotgunPlayer = CreateWavPlayer(0.45, GenerateShotgunSample);
            _quackPlayer = CreateWavPlayer(0.22, GenerateQuackSample);
            _eggCrackPlayer = CreateWavPlayer(0.15, GenerateCrackSample);
            _reloadPlayer = CreateWavPlayer(0.30, GenerateReloadSample);
        }

        public static void PlayShotgun() { if (Enabled && _shotgunPlayer != null) _shotgunPlayer.Play(); }
        public static void PlayQuack() { if (Enabled && _quackPlayer != null) _quackPlayer.Play(); }
        public static void PlayCrack() { if (Enabled && _eggCrackPlayer != null) _eggCrackPlayer.Play(); }
        public static void PlayReload() { if (Enabled && _reloadPlayer != null) _reloadPlayer.Play(); }

        /// <summary>
        /// Writes a 44-byte RIFF/WAVE header and then one 16-bit sample per step of 1/22050 s. For
        /// 0.45 s, 22050 * 0.45 = 9922.5 truncates to 9922 samples, a 19844-byte data chunk and a
        /// RIFF size of 36 + 19844.
        /// </summary>
        private static SoundPlayer CreateWavPlayer(double durationSec, Func<double, Random, short> generator)
        {
            int sampleRate = 22050;
            int numSamples = (int)(sampleRate * durationSec);
            var ms = new System.IO.MemoryStream();
            var bw = new System.IO.BinaryWriter(ms);

            bw.Write(new char[] { 'R', 'I', 'F', 'F' });
            bw.Write(36 + numSamples * 2);
            bw.Write(new char[] { 'W', 'A', 'V', 'E' });
            bw.Write(new char[] { 'f', 'm', 't', ' ' });
            bw.Write(16);
            bw.Write((short)1); // PCM
            bw.Write((short)1); // Mono
            bw.Write(sampleRate);
            // Byte rate is the sample rate times the 2-byte block of one mono 16-bit frame.
            bw.Write(sampleRate * 2);
            bw.Write((short)2);
            bw.Write((short)16);
            bw.Write(new char[] { 'd', 'a', 't', 'a' });
            bw.Write(numSamples * 2);

            // Seeding with the sample count makes each clip's noise the same on every run.
            Random rnd = new Random(numSamples);
            for (int i = 0; i < numSamples; i++)
            {
                double t = (double)i / sampleRate;
                bw.Write(generator(t, rnd));
            }

            // The stream is rewound so the player reads from the header, and Load reads the whole
            // clip at once.
            ms.Position = 0;
            var sp = new SoundPlayer(ms);
            sp.Load();
            return sp;
        }

        /// <summary>
        /// White noise plus a sine thump whose pitch falls from 90 Hz, both under a fast
        /// exponential decay. The mix can reach 1.3, so it is clamped to [-1, 1] before scaling,
        /// which keeps the product inside the short range.
        /// </summary>
        private static short GenerateShotgunSample(double t, Random rnd)
        {
            double env = Math.Exp(-t * 14.0);
            double noise = rnd.NextDouble() * 2.0 - 1.0;
            double thump = Math.Sin((2 * Math.PI) * (90.0 * Math.Exp(-t * 10.0)) * t);
            double mix = (noise * 0.75 + thump * 0.55) * env;
            return (short)(Math.Max(-1.0, Math.Min(1.0, mix)) * 32000);
        }

        private static short GenerateQuackSample(double t, Random rnd)
        {
            // A half-sine envelope rises to its peak at 0.11 s and closes at 0.22 s, while the
            // pitch glides from 320 Hz to 230 Hz with a 25 Hz wobble. A square wave plus its
            // second harmonic peaks at 0.7 * 14000 = 9800.
            double env = Math.Sin(Math.Min(1.0, t / 0.22) * Math.PI);
            double freq = 320.0 - 90.0 * (t / 0.22) + Math.Sin(t * 90) * 25.0;
            double wave = Math.Sign(Math.Sin(2 * Math.PI * freq * t)) * 0.4 + Math.Sin(2 * Math.PI * freq * 2 * t) * 0.3;
            return (short)(wave * env * 14000);
        }

        private static short GenerateCrackSample(double t, Random rnd)
        {
            // Noise is modulated by a sine and decays steeply: at 0.1 s the envelope is e^-3.5,
            // about 0.03.
            double env = Math.Exp(-t * 35.0);
            double noise = (rnd.NextDouble() * 2.0 - 1.0) * Math.Sin(t * 1200.0);
            return (short)(noise * env * 22000);
        }

        private static short GenerateReloadSample(double t, Random rnd)
        {
            // Two short clicks fill the windows 0.02 to 0.06 s and 0.18 to 0.23 s, with silence
            // elsewhere. They peak at 10800 and 14400.
            double click1 = (t > 0.02 && t < 0.06) ? Math.Sin(t * 2500.0) * 0.6 : 0.0;
            double click2 = (t > 0.18 && t < 0.23) ? Math.Sin(t * 1900.0) * 0.8 : 0.0;
            return (short)((click1 + click2) * 18000);
        }
    }

    // --- ИГРОВЫЕ ОБЪЕКТЫ ---
    public class Duck
    {
        public Vec3 Pos, Vel;
        public DuckState State;
        public float Age;
        public bool IsMale;
        public bool IsAlive = true;
        public float WingPhase, StateTimer, EggTimer, QuackTimer;

        /// <summary>
        /// Grows linearly from 0.45 at Age 0 to 1.10 at Age 1 and then stays there; Age 0.5 gives
        /// 0.775.
        /// </summary>
        public float Scale => 0.45f + Math.Min(1.0f, Age) * 0.65f;

        /// <summary>
        /// Timers are randomised so ducks fall out of step: state 2 to 6 s, first egg 14 to 30 s,
        /// first quack 4 to 14 s.
        /// </summary>
        public Duck(Vec3 startPos, float startAge, Random rnd)
        {
            Pos = startPos;
            Age = startAge;
            IsMale = rnd.NextDouble() > 0.5;
            State = DuckState.Walking;
            StateTimer = 2.0f + (float)rnd.NextDouble() * 4.0f;
            EggTimer = 14.0f + (float)rnd.NextDouble() * 16.0f;
            QuackTimer = 4.0f + (float)rnd.NextDouble() * 10.0f;
            PickNewDirection(rnd);
        }

        /// <summary>
        /// Only horizontal velocity is set and Vel.Y is kept. Speed follows the current State, so
        /// the state has to be assigned before the call.
        /// </summary>
        private void PickNewDirection(Random rnd)
        {
            double angle = rnd.NextDouble() * Math.PI * 2.0;
            float speed = State == DuckState.Flying ? 14.0f : 4.5f;
            Vel.X = (float)Math.Cos(angle) * speed;
            Vel.Z = (float)Math.Sin(angle) * speed;
        }

        public void Update(float dt, Random rnd, List<Egg> eggs, List<Particle> particles)
        {
            if (!IsAlive) return;
            Age += dt * 0.025f; // 40 секунд до взрослой стадии

            WingPhase += dt * (State == DuckState.Flying ? 18.0f : 6.0f);
            QuackTimer -= dt;
            if (QuackTimer <= 0.0f)
            {
                // Each expiry plays a quack only 35% of the time and rearms the timer for 8 to 23
                // s.
                QuackTimer = 8.0f + (float)rnd.NextDouble() * 15.0f;
                if (rnd.NextDouble() < 0.35) SoundEngine.PlayQuack();
            }

            // Откладка яиц самкой
            if (Age >= 1.0f && !IsMale && State == DuckState.Walking && Pos.Y <= 0.2f)
            {
                EggTimer -= dt;
                // At the cap of 35 the timer stays expired, so she lays again on the first frame
                // the list has room.
                if (EggTimer <= 0.0f && eggs.Count < 35)
                {
                    EggTimer = 18.0f + (float)rnd.NextDouble() * 20.0f;
                    eggs.Add(new Egg(new Vec3(Pos.X, 0.15f, Pos.Z), rnd));
                }
            }

            StateTimer -= dt;
            // A jump ends only by landing, which sets the timer again.
            if (StateTimer <= 0.0f && State != DuckState.Jumping)
            {
                SwitchBehavior(rnd);
            }

            // Физика в зависимости от состояния
            if (State == DuckState.Flying)
            {
                Pos += Vel * dt;
                // Flight adds a wing-driven bob, and the nudges outside 4 to 22 pull the height
                // back without a hard clamp.
                Pos.Y += (float)Math.Sin(WingPhase * 0.2f) * 1.5f * dt;
                if (Pos.Y < 4.0f) Pos.Y += 4.0f * dt;
                if (Pos.Y > 22.0f) Pos.Y -= 4.0f * dt;
            }
            else if (State == DuckState.Jumping)
            {
                Pos += Vel * dt;
                // Gravity of 18 against a launch of 7.5 to 10.5 gives peak heights of about 1.6 to
                // 3.1 units and about 0.8 to 1.2 s in the air.
                Vel.Y -= 18.0f * dt;
                if (Pos.Y <= 0.0f)
                {
                    Pos.Y = 0.0f;
                    Vel.Y = 0.0f;
                    State = IsInLake(Pos.X, Pos.Z) ? DuckState.Swimming : DuckState.Walking;
                    StateTimer = 2.0f + (float)rnd.NextDouble() * 3.0f;
                }
            }
            else // Walking or Swimming
            {
                Pos += Vel * dt;
                Pos.Y = 0.0f;

                bool nowInLake = IsInLake(Pos.X, Pos.Z);
                // On the ground the state follows the lake every frame, so walking into the water
                // switches to swimming without a timer.
                State = nowInLake ? DuckState.Swimming : DuckState.Walking;

                // Расходящиеся круги на воде при плавании
                if (nowInLake && rnd.NextDouble() < 0.15)
                {
                    // Ripples have zero velocity and IsRipple set, so Particle.Update only ages
                    // them.
                    particles.Add(new Particle(new Vec3(Pos.X, 0.05f, Pos.Z), new Vec3(0, 0, 0), Color.FromArgb(140, 220, 245, 255), 1.2f, true));
                }
            }

            // Ограничение области перемещения водоплавающих
            if (Pos.Z < 24.0f) { Pos.Z = 24.0f; Vel.Z = Math.Abs(Vel.Z); }
            // Clamping and pointing the velocity back inward makes ducks bounce off the edges of
            // the 110 by 71 area.
            if (Pos.Z > 95.0f) { Pos.Z = 95.0f; Vel.Z = -Math.Abs(Vel.Z); }
            if (Pos.X < -55.0f) { Pos.X = -55.0f; Vel.X = Math.Abs(Vel.X); }
            if (Pos.X > 55.0f) { Pos.X = 55.0f; Vel.X = -Math.Abs(Vel.X); }
        }

        /// <summary>
        /// An adult (Age at least 0.75) flies when p is below 0.28, jumps when p is from 0.28 to
        /// 0.58 and otherwise settles; a younger duck has a 58% chance to jump. Flying sets Vel.Y
        /// to 3.5, so the duck keeps climbing until the 22 limit pulls it back.
        /// </summary>
        private void SwitchBehavior(Random rnd)
        {
            double p = rnd.NextDouble();
            if (Age >= 0.75f && p < 0.28)
            {
                State = DuckState.Flying;
                StateTimer = 4.0f + (float)rnd.NextDouble() * 5.0f;
                Vel.Y = 3.5f;
                PickNewDirection(rnd);
            }
            else if (p < 0.58)
            {
                State = DuckState.Jumping;
                StateTimer = 2.0f;
                Vel.Y = 7.5f + (float)rnd.NextDouble() * 3.0f;
                PickNewDirection(rnd);
            }
            else
            {
                // Leaving flight becomes a downward jump, so the duck falls and lands through the
                // jump physics instead of snapping to the ground. StateTimer is set on landing.
                if (State == DuckState.Flying)
                {
                    State = DuckState.Jumping;
                    Vel.Y = -2.0f;
                }
                else
                {
                    State = IsInLake(Pos.X, Pos.Z) ? DuckState.Swimming : DuckState.Walking;
                    StateTimer = 2.5f + (float)rnd.NextDouble() * 4.5f;
                    PickNewDirection(rnd);
                }
            }
        }

        /// <summary>
        /// The lake is an ellipse centred at X 0, Z 58 with half-widths 32 in X and 22 in Z. For
        /// example, (16, 58) gives 0.25 and is water, while points on the rim count as land.
        /// </summary>
        public static bool IsInLake(float x, float z)
        {
            float normX = x / 32.0f;
            float normZ = (z - 58.0f) / 22.0f;
            return (normX * normX + normZ * normZ) < 1.0f;
        }
    }

    public class Egg
    {
        public Vec3 Pos;
        public float HatchTimer;
        public bool IsAlive = true;

        public Egg(Vec3 pos, Random rnd)
        {
            Pos = pos;
            // Hatching happens 14 to 24 s after laying.
            HatchTimer = 14.0f + (float)rnd.NextDouble() * 10.0f;
        }

        /// <summary>
        /// Returns true only on the frame the egg hatches; after that IsAlive is false and every
        /// call returns false.
        /// </summary>
        public bool Update(float dt)
        {
            if (!IsAlive) return false;
            HatchTimer -= dt;
            if (HatchTimer <= 0.0f)
            {
                IsAlive = false;
                return true; // Вылупился
            }
            return false;
        }
    }

    public class Particle
    {
        public Vec3 Pos, Vel;
        public Color Col;
        /// <summary>
        /// Life counts down from MaxLife, which Update never changes, and it keeps falling below
        /// zero.
        /// </summary>
        public float Life, MaxLife;
        public bool IsRipple;

        public Particle(Vec3 pos, Vec3 vel, Color col, float life, bool isRipple)
        {
            Pos = pos; Vel = vel; Col = col;
            Life = life; MaxLife = life; IsRipple = isRipple;
        }

        public void Update(float dt)
        {
            Life -= dt;
            // Ripples stay in place, while other particles fall under gravity of 9.8 and are held
            // at ground level.
            if (!IsRipple)
            {
                Pos += Vel * dt;
                Vel.Y -= 9.8f * dt;
                if (Pos.Y < 0.0f) Pos.Y = 0.0f;
            }
        }
    }
}
