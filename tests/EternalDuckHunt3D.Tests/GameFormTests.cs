/*
 * Drives a GameForm through TestGameForm, which fires the form's own mouse, key and tick handlers
 * and reads or writes its private fields by reflection. Each test builds a fresh form in the
 * constructor and disposes it afterwards, so no game state is carried between tests. The one
 * exception is the static SoundEngine.Enabled flag. Tests usually clear or fill the duck and egg
 * lists first, then tick the game loop by hand and check counters, timers and entity states
 * against fixed numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace EternalDuckHunt3D.Tests
{
    public class GameFormTests : IDisposable
    {
        private readonly TestGameForm _form;
        private readonly Random _rnd = new Random();

        public GameFormTests()
        {
            _form = new TestGameForm();
        }

        public void Dispose() => _form.Dispose();

        /// <summary>
        /// These accessors return the form's own list objects, not copies, so Clear, Add and
        /// RemoveAt on them change the game's live state directly.
        /// </summary>
        private GameScreenState Screen => _form.Get<GameScreenState>("_screenState");
        private List<Duck> Ducks => _form.Get<List<Duck>>("_ducks");
        private List<Egg> Eggs => _form.Get<List<Egg>>("_eggs");

        private class FixedDraw : Random
        {
            private readonly double _draw;

            public FixedDraw(double draw) { _draw = draw; }

            public override double NextDouble() => _draw;
        }

        /// <summary>
        /// The world point that lies under the crosshair at the given distance.
        /// </summary>
        private Vec3 UnderCrosshair(float distance)
        {
            // The direction is built from yaw and pitch; at yaw = pitch = 0 it is (0, 0, 1), so
            // UnderCrosshair(20) is the camera position plus (0, 0, 20).
            float yaw = _form.Get<float>("_yaw"), pitch = _form.Get<float>("_pitch");
            Vec3 dir = new Vec3((float)(Math.Sin(yaw) * Math.Cos(pitch)), (float)Math.Sin(pitch), (float)(Math.Cos(yaw) * Math.Cos(pitch)));
            return _form.Get<Vec3>("_camPos") + dir * distance;
        }

        private void StartPlaying()
        {
            // Start is clicked first so the form is in Playing, then the starting ducks are
            // removed so each test places only its own.
            _form.ClickOn("_btnStartRect");
            Ducks.Clear();
        }

        [Fact]
        public void StartsOnMainMenuAndPaintsThePond()
        {
            Assert.Equal(GameScreenState.MainMenu, Screen);
            // The main menu comes up with 12 ducks already in the pond;
            // RepopulateButtonResetsThePond expects the same count.
            Assert.Equal(12, Ducks.Count);

            using (Bitmap bmp = new Bitmap(_form.Width, _form.Height))
            {
                _form.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                // One pixel is sampled near the top centre for sky and one near the bottom-left
                // corner for grass; the checks compare channel order only, not exact colours.
                Color sky = bmp.GetPixel(bmp.Width / 2, 40);
                Color grass = bmp.GetPixel(40, bmp.Height - 40);
                Assert.True(sky.B > sky.G && sky.G > sky.R, "sky: " + sky);
                Assert.True(grass.G > grass.R && grass.G > grass.B, "grass: " + grass);
            }
        }

        [Fact]
        public void StartButtonPlaysWithTheMouseCaptured()
        {
            _form.ClickOn("_btnStartRect");

            Assert.Equal(GameScreenState.Playing, Screen);
            Assert.True(_form.Get<bool>("_mouseLocked"));
            // Capture means the real cursor sits on the screen position of the client centre,
            // which is also where MoveMouseBy measures its offsets from.
            Assert.Equal(_form.PointToScreen(_form.ClientCenter), Cursor.Position);
        }

        [Fact]
        public void KeysAndMouseLookAroundWithPitchHeld()
        {
            StartPlaying();

            _form.Press(Keys.Right);
            _form.Press(Keys.D);
            // Right and D together turn yaw by 0.10, and Left plus A undo it exactly.
            Assert.Equal(0.10f, _form.Get<float>("_yaw"), 4);
            _form.Press(Keys.Left);
            _form.Press(Keys.A);
            Assert.Equal(0f, _form.Get<float>("_yaw"), 4);
            // The test expects Up to leave pitch at 0, while W and S change it.
            _form.Press(Keys.Up);
            Assert.Equal(0f, _form.Get<float>("_pitch"), 4);
            for (int i = 0; i < 20; i++) _form.Press(Keys.W);
            // Twenty W presses overshoot, so 0.65 is the upper pitch limit; forty S presses
            // likewise land on the lower limit of -0.55.
            Assert.Equal(0.65f, _form.Get<float>("_pitch"), 4);
            for (int i = 0; i < 40; i++) _form.Press(Keys.S);
            Assert.Equal(-0.55f, _form.Get<float>("_pitch"), 4);

            // A 40-pixel move changes yaw by +0.10 and pitch by -0.55 to -0.45, so each pixel is
            // worth 0.0025 and moving the mouse up raises pitch. Afterwards the cursor is
            // re-centred.
            _form.MoveMouseBy(40, -40);
            Assert.Equal(0.10f, _form.Get<float>("_yaw"), 4);
            Assert.Equal(-0.45f, _form.Get<float>("_pitch"), 4);
            Assert.Equal(_form.PointToScreen(_form.ClientCenter), Cursor.Position);
            _form.MoveMouseBy(0, -500);
            Assert.Equal(0.65f, _form.Get<float>("_pitch"), 4);
        }

        [Fact]
        public void ShotHitsOnlyWhatIsUnderTheCrosshair()
        {
            StartPlaying();
            Duck target = new Duck(UnderCrosshair(20f), 1.0f, _rnd);
            Duck aside = new Duck(UnderCrosshair(20f) + new Vec3(12f, 0, 0), 1.0f, _rnd);
            Egg egg = new Egg(UnderCrosshair(20f), _rnd);
            Ducks.AddRange(new[] { target, aside });
            Eggs.Add(egg);

            _form.LeftClick(_form.ClientCenter);

            Assert.False(target.IsAlive);
            Assert.True(aside.IsAlive);
            Assert.False(egg.IsAlive);
            Assert.Equal(1, _form.Get<int>("_ducksHit"));
            Assert.Equal(1, _form.Get<int>("_eggsBroken"));
            // The shot should leave 18 + 12 particles, the count the game is expected to spawn for
            // one hit duck plus one broken egg.
            Assert.Equal(18 + 12, _form.Get<List<Particle>>("_particles").Count);

            // Dead entries stay in the lists until the next tick removes them.
            _form.Tick();
            Assert.Equal(new[] { aside }, Ducks);
            Assert.Empty(Eggs);

            // The second shell uses the same aim, which still misses the duck placed to the side,
            // so the hit count stays at 1.
            _form.LeftClick(_form.ClientCenter);
            Assert.True(aside.IsAlive);
            Assert.Equal(1, _form.Get<int>("_ducksHit"));
        }

        [Fact]
        public void TwoShellsThenReload()
        {
            StartPlaying();

            _form.LeftClick(_form.ClientCenter);
            _form.LeftClick(_form.ClientCenter);
            Assert.Equal(0, _form.Get<int>("_shells"));
            // Emptying both shells starts a reload timer of 0.75.
            Assert.Equal(0.75f, _form.Get<float>("_reloadTimer"));

            _form.LeftClick(_form.ClientCenter);
            // A click while the gun is empty fires nothing. The reload has not finished after 46
            // ticks and refills both shells on the 47th.
            _form.Tick(46);
            Assert.Equal(0, _form.Get<int>("_shells"));
            _form.Tick();
            Assert.Equal(2, _form.Get<int>("_shells"));

            // R with both shells loaded starts no reload.
            _form.Press(Keys.R);
            Assert.True(_form.Get<float>("_reloadTimer") <= 0);

            // After one shot, R starts a shorter reload of 0.65. A second R on the next tick must
            // not restart it, so the timer is expected below 0.65.
            _form.LeftClick(_form.ClientCenter);
            _form.Press(Keys.R);
            Assert.Equal(0.65f, _form.Get<float>("_reloadTimer"));
            _form.Tick();
            _form.Press(Keys.R);
            Assert.True(_form.Get<float>("_reloadTimer") < 0.65f);
            Assert.Equal(1, _form.Get<int>("_shells"));
            _form.Tick(40);
            Assert.Equal(2, _form.Get<int>("_shells"));
        }

        [Fact]
        public void EscapePausesAndFreezesTheWorld()
        {
            _form.ClickOn("_btnStartRect");
            // Escape moves the game from Playing to Paused and releases the mouse; a second Escape
            // resumes play and captures it again.
            _form.Press(Keys.Escape);
            Assert.Equal(GameScreenState.Paused, Screen);
            Assert.False(_form.Get<bool>("_mouseLocked"));

            Duck duck = Ducks[0];
            Vec3 pos = duck.Pos;
            float age = duck.Age;
            // While paused, ticks must change neither a duck's position nor its Age.
            _form.Tick(10);
            Assert.Equal(pos, duck.Pos);
            Assert.Equal(age, duck.Age);

            _form.Press(Keys.Escape);
            Assert.Equal(GameScreenState.Playing, Screen);
            Assert.True(_form.Get<bool>("_mouseLocked"));
            _form.Tick();
            Assert.True(duck.Age > age);
        }

        [Fact]
        public void SoundButtonFlipsSound()
        {
            // SoundEngine.Enabled is static, so the test reads it first and flips it twice to
            // leave it as other tests found it.
            bool before = SoundEngine.Enabled;
            _form.ClickOn("_btnSoundRect");
            Assert.Equal(!before, SoundEngine.Enabled);
            _form.ClickOn("_btnSoundRect");
            Assert.Equal(before, SoundEngine.Enabled);
            Assert.Equal(GameScreenState.MainMenu, Screen);
        }

        [Fact]
        public void RepopulateButtonResetsThePond()
        {
            StartPlaying();
            _form.LeftClick(_form.ClientCenter);
            // Every counter is made non-zero, one shell is spent and an egg is added, so the reset
            // has something to undo on each of them.
            _form.Set("_ducksHit", 5);
            _form.Set("_eggsBroken", 3);
            _form.Set("_ducklingsHatched", 2);
            Eggs.Add(new Egg(new Vec3(0, 0.15f, 40), _rnd));
            _form.Press(Keys.Escape);

            _form.ClickOn("_btnResetRect");

            Assert.Equal(GameScreenState.Playing, Screen);
            // Reset restores 12 ducks, no eggs, zero counters and two shells, and it resumes play
            // rather than staying paused.
            Assert.Equal(12, Ducks.Count);
            Assert.Empty(Eggs);
            Assert.Equal(0, _form.Get<int>("_ducksHit") + _form.Get<int>("_eggsBroken") + _form.Get<int>("_ducklingsHatched"));
            Assert.Equal(2, _form.Get<int>("_shells"));
        }

        [Fact]
        public void ExitButtonClosesTheForm()
        {
            _form.ClickOn("_btnExitRect");
            Assert.True(_form.IsDisposed);
        }

        [Fact]
        public void F11TogglesFullScreen()
        {
            // ProcessCmdKey returns true when F11 is handled. The first press gives a borderless
            // maximized window, and the second restores a sizable normal one.
            Assert.True(_form.Command(Keys.F11));
            Assert.Equal(FormBorderStyle.None, _form.FormBorderStyle);
            Assert.Equal(FormWindowState.Maximized, _form.WindowState);

            Assert.True(_form.Command(Keys.F11));
            Assert.Equal(FormBorderStyle.Sizable, _form.FormBorderStyle);
            Assert.Equal(FormWindowState.Normal, _form.WindowState);
        }

        [Fact]
        public void DucksGrowSwimAndLayEggs()
        {
            Ducks.Clear();
            // The duckling on land at (40, 0, 30) is expected to walk, and the one at z = 58 to
            // swim. The hen's egg timer is set to expire on the first tick.
            Duck duckling = new Duck(new Vec3(40, 0, 30), 0f, _rnd);
            Duck swimmer = new Duck(new Vec3(0, 0, 58), 0.2f, _rnd);
            Duck hen = new Duck(new Vec3(-40, 0, 30), 1.0f, _rnd) { IsMale = false, EggTimer = 0.001f };
            Ducks.AddRange(new[] { duckling, swimmer, hen });

            // One tick grows the duckling built with 0f past scale 0.45, while the duck built with
            // 1.0f has scale 1.10.
            _form.Tick();

            Assert.True(duckling.Scale > 0.45f);
            Assert.Equal(1.10f, hen.Scale, 4);
            Assert.Equal(DuckState.Walking, duckling.State);
            Assert.Equal(DuckState.Swimming, swimmer.State);
            Egg laid = Assert.Single(Eggs);
            // The new egg rests at height 0.15, and the hen's egg timer restarts at 18 or more.
            Assert.Equal(0.15f, laid.Pos.Y);
            Assert.True(hen.EggTimer >= 18f);
        }

        [Fact]
        public void DuckThatStopsFlyingFallsUntilItLands()
        {
            // A draw of 0.9 leaves flight and 0.4 jumps from it; once in the air, 0.9 would walk.
            foreach (double draw in new[] { 0.9, 0.4 })
            {
                Ducks.Clear();
                Duck duck = new Duck(new Vec3(-40, 22, 30), 1.0f, _rnd) { State = DuckState.Flying, StateTimer = 0.001f };
                Ducks.Add(duck);
                // Both draws must end flight in a jump. After that a fixed 0.9 is used so that,
                // per the comment above, a duck leaving the air turns to walking.
                _form.Set("_rnd", new FixedDraw(draw));
                _form.Tick();
                Assert.Equal(DuckState.Jumping, duck.State);

                _form.Set("_rnd", new FixedDraw(0.9));
                float height = duck.Pos.Y;
                // The loop records the height on the last tick before the state changes, so the
                // duck must leave the jump below height 1.
                while (duck.State == DuckState.Jumping)
                {
                    height = duck.Pos.Y;
                    _form.Tick();
                }
                Assert.True(height < 1f, "left the jump at height " + height);
                Assert.Equal(DuckState.Walking, duck.State);
            }
        }

        [Fact]
        public void HenWaitsWhileThirtyFiveEggsLie()
        {
            Ducks.Clear();
            // Thirty-five eggs are the most the pond allows: the hen's timer runs out without
            // laying. Once one egg is removed, the next tick lays one and brings the count back to
            // 35.
            for (int i = 0; i < 35; i++) Eggs.Add(new Egg(new Vec3(i, 0.15f, 30), _rnd));
            Duck hen = new Duck(new Vec3(-40, 0, 30), 1.0f, _rnd) { IsMale = false, EggTimer = 0.001f };
            Ducks.Add(hen);

            _form.Tick();
            Assert.Equal(35, Eggs.Count);
            Assert.True(hen.EggTimer <= 0f);

            Eggs.RemoveAt(0);
            _form.Tick();
            Assert.Equal(35, Eggs.Count);
        }

        [Fact]
        public void EggHatchesOnceUnlessThePondIsFull()
        {
            Ducks.Clear();
            Vec3 nest = new Vec3(20, 0.15f, 30);
            Eggs.Add(new Egg(nest, _rnd) { HatchTimer = 0.01f });

            // Two ticks are enough to use up a 0.01 hatch timer. The egg becomes a single young
            // duck and the hatch counter goes up by 1.
            _form.Tick(2);

            Assert.Empty(Eggs);
            Duck chick = Assert.Single(Ducks);
            Assert.Equal(1, _form.Get<int>("_ducklingsHatched"));
            Assert.True(chick.Age < 0.55f);

            // The pond is filled to 45 ducks. An egg that hatches now is removed without adding a
            // duck or counting a hatch.
            for (int i = 1; i < 45; i++) Ducks.Add(new Duck(new Vec3(-50 + i, 0, 28), 0.2f, _rnd));
            Eggs.Add(new Egg(nest, _rnd) { HatchTimer = 0.01f });
            _form.Tick();
            Assert.Empty(Eggs);
            Assert.Equal(45, Ducks.Count);
            Assert.Equal(1, _form.Get<int>("_ducklingsHatched"));
        }

        [Fact]
        public void FlyerArrivesOnlyWhenFewerThanSixDucks()
        {
            Ducks.Clear();
            // With six ducks the expired spawn timer brings no flyer. After one duck is removed,
            // the next tick spawns one.
            for (int i = 0; i < 6; i++) Ducks.Add(new Duck(new Vec3(-40 + i, 0, 30), 0.2f, _rnd));
            _form.Set("_ambientSpawnTimer", 0.01f);
            _form.Tick();
            Assert.Equal(6, Ducks.Count);

            Ducks.RemoveAt(0);
            _form.Tick();
            Duck flyer = Ducks[5];
            Assert.Equal(DuckState.Flying, flyer.State);
            // The flyer is appended at the end of the list, enters at |X| = 52 on either side, and
            // the spawn timer restarts at 3.5.
            Assert.Equal(52f, Math.Abs(flyer.Pos.X));
            Assert.Equal(3.5f, _form.Get<float>("_ambientSpawnTimer"));
        }
    }
}
